using System;
using static lorriRo.Utilities;

namespace lorriRo
{
	public partial class AviationMap {
		/// <summary>
		/// The ZoomPanAnimator class moves the map center and zoom smoothly toward the target location and scale.
		/// </summary>
		public class ZoomPanAnimator {
			/// <summary>
			/// Constructor 
			/// </summary>
			/// <param name="map">the map we will animate with this class</param>
			public ZoomPanAnimator(AviationMap map) { this.Map = map; }
			public AviationMap Map;
			/// <summary>
			/// When false, only the map center is animated and the scale is left alone.
			/// </summary>
			bool scaleEnabled = true;

			float m_percentError = 0.05f;
			int distanceTolerance = Constants.IsCompactLayout ? 10 : 15;
			int centerStepBase = Constants.IsCompactLayout ? 10 : 15;
			int elapsedMilliseconds;
			bool isForced;
			Time settleDeadline;

			int frameCount;
			/// <summary>
			/// Growth factor of the largest relative scale change allowed per frame.
			/// </summary>
			float scaleStepFactor = 0.0777f;
			float speedMultiplier = 1f;
			bool scaleSettled;
			bool slowZoomFlag;
			bool zoomingIn;
			int scaleIterations;
			int centerIterations;
			bool finished;
			public Coordinate TargetLocation;
			public int TargetScale;
			bool animationActive;
			public bool IsAnimating { get { return animationActive; } private set { animationActive = value; } }

			private Time lastUpdateTime;
			// True while Update is subscribed to the next map render.
			private bool renderHookAttached;
			private void ScheduleUpdateOnRender() {
				// A second subscription is skipped only while the map still holds a pending render
				// callback.
				if(renderHookAttached && !Map.IsOnNextMapRenderNull)
					return;

				renderHookAttached = true;

				Map.OnNextMapRender += this.Update;

				// Let the map updater know that we have work for it.
				Map.SetMapChanged("Zoom and Pan animation");
			}
			/// <summary>
			/// Stop performing the animation if one is in progress.
			/// </summary>
			public void Stop() {
				IsAnimating = false;
			}

			/// <summary>
			/// Start animating the map toward the target location and scale.
			/// </summary>
			public void Start(Coordinate targetLoc, int targetScale, bool includeScale, bool isForced, float speedBoost) {
				this.isForced = isForced;
				speedMultiplier = speedBoost;
				scaleEnabled = includeScale;

				// Outside Vector mode, animation runs only when forced; otherwise the map jumps to
				// the target.
				if(Map.MapModeType != ModeType.Vector && !isForced) {
					// No animation: jump straight to the target.
					Map.CenterLocation = targetLoc;
					Map.SetScale(targetScale);
					return;
				}

				TargetLocation = targetLoc;
				TargetScale = targetScale;
				// When already at the target no animation starts, and the map is only marked
				// changed.
				if(Map.CenterLocation == TargetLocation && Map.Scale == targetScale) {
					Map.SetMapChanged(StringTable.Lookup(41612));
					return;
				}

				frameCount = 0;
				scaleIterations = 1;
				centerIterations = 1;
				IsAnimating = true;
				scaleSettled = false;
				settleDeadline = Time.ApplicationTime + Time.FromSeconds(3);
				lastUpdateTime = Time.ApplicationTime;
				slowZoomFlag = false;
				zoomingIn = TargetScale >= Map.Scale;
				elapsedMilliseconds = 0;
				// finished is set here and never read in this class.
				finished = true;
				m_percentError = 0.1f;
				distanceTolerance = 20;
				Update();
			}

			/// <summary>
			/// Call on each frame to update the position of the map using 
			/// a very simple smoothing function to estimate natural movement.
			/// The map scale and center are smoothed independently.
			/// </summary>
			public void Update() {
				// This callback is one-shot, so the flag is cleared before any early return,
				// letting a later schedule subscribe again.
				renderHookAttached = false;
				if(!IsAnimating)
					return;

				if(Map.MapModeType != ModeType.Vector && !isForced) {
					Stop();
					return;
				}

				if(isForced) {
					if(!AppState.Map.QuickDrawMode) {
						AppState.Map.QuickDrawMode = true;  //We want speedy response
						AppState.Map.SetMapChanged("Zooming and panning the map");
					}
				}

				// elapsedMilliseconds accumulates the unclamped frame time, but the step size uses
				// the value clamped to 20..250 ms.
				Time realTimeSinceLastFrame = Time.ApplicationTime - lastUpdateTime;
				lastUpdateTime = Time.ApplicationTime;

				// frameTime is the number of milliseconds since the last frame.
				int frameTime = (int)realTimeSinceLastFrame.Milliseconds;

				elapsedMilliseconds += frameTime;
				if(frameTime < 20)
					frameTime = 20;
				if(frameTime > 250)   // Minimum frame rate of 4fps
					frameTime = 250;
				// Example: at 40 ms and speed 1, (40 * 0.035)^0.7 = 1.4^0.7 ≈ 1.27, which is then
				// clamped to 0.5..2.7×speed.
				float VisualScalingFactor = (float)Math.Pow(frameTime * 0.035f * speedMultiplier, 0.7);

				frameCount++;
				VisualScalingFactor = (float)MathUtil.Clamp(VisualScalingFactor, 0.5, 2.7f * speedMultiplier);
				// The pan step grows as frameCount^1.5 so the motion eases in, and it is capped by
				// maxFrameGain below.
				int frameGain = (int)((float)Math.Pow(frameCount, 1.5) * centerStepBase * VisualScalingFactor);
				float maxScaleDelta = (float)Math.Pow(frameCount, 1.5) * scaleStepFactor;
				float scaleDeltaLimit = 0.0777f * VisualScalingFactor;

				float eyeComfortFactor;
				float zoomRateFactor;
				if(zoomingIn) {
					eyeComfortFactor = 0.7f;
					frameGain /= 1;
					maxScaleDelta *= 2f;
					scaleDeltaLimit *= 2f;
					zoomRateFactor = 2f;
				} else {
					eyeComfortFactor = 1.2f;
					frameGain /= 2;
					maxScaleDelta *= 1.0f;
					zoomRateFactor = 0.7f;
				}

				int maxFrameGain = (int)(VisualScalingFactor * (Constants.IsCompactLayout ? 30 : 42));
				if(frameGain > maxFrameGain)
					frameGain = maxFrameGain;

				if(maxScaleDelta > scaleDeltaLimit)
					maxScaleDelta = scaleDeltaLimit;

				// This formula is just an empirical guess
				float zoomRate = zoomRateFactor * VisualScalingFactor * (frameCount < 3 ? 0.08f : 0.25f);
				float positionRate = eyeComfortFactor * VisualScalingFactor * (frameCount < 3 ? 0.15f : 0.25f);

				int scale = Map.Scale;
				Coordinate oldCenter = Map.CenterLocation;
				Coordinate location = oldCenter;
				Distance distanceToTarget = Utilities.Geo.FindDistance(oldCenter, TargetLocation, false);
				Distance distancePerPixel = Map.ApproxDistancePerPixelX(oldCenter);
				// This is integer division in quarter-feet, so the pixel count truncates, and a
				// zero distance per pixel would throw.
				int pixelsToTarget = distanceToTarget._QuarterFeet / distancePerPixel._QuarterFeet;
				Distance maxStep = Distance.FromFeet(frameGain * distancePerPixel.Feet);

				// Calculate the amount to move the center based on the distance to travel
				// and the frame-rate.
				if(maxStep.Feet != 0) {
					bool retryCenter = false;
					do {
						if(!retryCenter)
							centerIterations++;
						// With weight 1/r − 1, the new centre is r·((1/r − 1)·old + target), which
						// equals old + r·(target − old).
						float centerWeight = 1f / positionRate - 1f;
						int lat = (int)(positionRate * (centerWeight * oldCenter.Latitude.BaseUnits + TargetLocation.Latitude.BaseUnits));
						int lon = (int)(positionRate * (centerWeight * oldCenter.Longitude.BaseUnits + TargetLocation.Longitude.BaseUnits));
						location = Coordinate.FromBaseUnits(lat, lon);
						long remainingSquared = Utilities.Geo.FindDistance_SquaredUnits(oldCenter, TargetLocation);
						// Reaching or passing the target ends the animation at once and skips the
						// scale step for this frame.
						if(Utilities.Geo.FindDistance_SquaredUnits(oldCenter, location) >= remainingSquared) {
							// The next step would reach or overshoot the target.
							Finish();
							return;
						}
						Distance stepDistance = Utilities.Geo.FindDistance(oldCenter, location, false);
						float distanceRate = (float)maxStep.Feet / (float)stepDistance.Feet;
						if(stepDistance.Feet < maxStep.Feet) {
							if(slowZoomFlag && !retryCenter && distanceRate > 1.2f)
								slowZoomFlag = false;
							break;
						}
						if(distanceRate > 0.9f)
							break;
						if(!slowZoomFlag && distanceRate < 0.12f)
							slowZoomFlag = true;
						// The rate is shrunk in proportion to the overshoot and the step is
						// retried, so each frame moves about maxStep at most.
						positionRate *= distanceRate;
						if(positionRate < 0.001f)
							break;
						retryCenter = true;
					} while(retryCenter);
				}

				if(scaleEnabled) {
					// While panning is slow, scale changes by a fixed factor each frame, and a
					// single normal scale step sets scaleSettled, which blocks this path for the
					// rest of the animation.
					if(!scaleSettled && slowZoomFlag) {
						if(scale > TargetScale)
							scale = (int)(Map.Scale / (1f + 0.04f * VisualScalingFactor));
						else
							scale = (int)(Map.Scale * (1f + 0.15f * VisualScalingFactor));
					} else {
						bool retryScale = false;
						do {
							if(!retryScale)
								scaleIterations++;
							float scaleWeight = 1f / zoomRate - 1f;
							scale = (int)(zoomRate * (scaleWeight * Map.Scale + TargetScale));
							float scaleMultiplier = (float)scale / (float)Map.Scale;

							float amplificationRatio = Math.Abs(1f - scaleMultiplier);
							// The step is kept if its relative scale change stays below
							// maxScaleDelta; otherwise zoomRate shrinks and the step is retried.
							if(amplificationRatio < maxScaleDelta)
								break;
							float multipleAmplificationRatio = maxScaleDelta / amplificationRatio;
							if(multipleAmplificationRatio > 0.97f)
								break;
							zoomRate *= multipleAmplificationRatio;
							if(zoomRate < 0.00001f)
								break;
							retryScale = true;
						} while(retryScale);
						scaleSettled = true;
					}
					Map.SetScale(scale);
				}

				Map.CenterLocation = location;
				Map.SetMapChanged("Proceeding one time step in the zoom animation.");

				// Tolerance widens with frame time. Example: an error of 0.1 and a factor of 1.27
				// accept a scale ratio strictly between 0.873 and 1.127.
				float percentdiff = (float)scale / (float)TargetScale;
				bool scaleWithinTolerance = percentdiff > 1.0f - m_percentError * VisualScalingFactor && percentdiff < 1.0f + m_percentError * VisualScalingFactor;
				bool closeToTarget = pixelsToTarget <= distanceTolerance;
				// After 3 seconds and more than 20 frames the animation finishes anyway, snapping
				// to the target.
				if((scaleWithinTolerance && closeToTarget) || (Time.ApplicationTime > settleDeadline && frameCount > 20))
					Finish();

				if(IsAnimating) {
					// Rescheduling happens only while animating, since Finish clears IsAnimating.
					Map.centerChangeTime = Time.Zero;
					ScheduleUpdateOnRender();
				}
			}

			/// <summary>
			/// Stop the animation, set the target center and zoom and force a full screen update.
			/// </summary>
			private void Finish() {
				// Finish always snaps exactly to the target and turns quick drawing off, whatever
				// the last step reached.
				AppState.MapEventRouter.Pointer.Set(Coordinate.Null, StringTable.Lookup(44323));
				IsAnimating = false;
				Map.CenterLocation = TargetLocation;
				Map.SetScale(TargetScale);
				Map.QuickDrawMode = false;     //"fine" rendering
				Map.ImageManager.EarliestTimeToCombine = Time.Zero;
				// Let the next frame know it can go back to full drawing mode.
				AviationMap.ClearEarliestTimeForNextRender("Zoom and Pan Animator");
				Map.SetMapChanged("Setting center in zoom animation.");
			}
		}
	}
}
