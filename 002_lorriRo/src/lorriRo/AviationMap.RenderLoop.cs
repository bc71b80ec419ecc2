/*
 * Drives map drawing and the threads around it. RunRenderLoop polls the pause, rendering and
 * graphics state, takes each new render request under renderLock, renders it through CurrentMap,
 * and hands the results to Presentation.Invoke together with the begin/complete handlers and the
 * one-shot callbacks. RenderAviationMap is the per-frame paint path: it counts frames, saves state
 * now and then, and calls TryRenderFrame. The events add and remove delegates with lock-free
 * compare-exchange loops. GetStateSummary compares the frame and loop counters (renderFrameId,
 * lastDrawTicks) with the values it saw on its previous call; when they have not moved, it clears
 * the in-progress flags or restarts the render thread.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Drawing;
using System.Threading;
using System.Xml.Serialization;
using lorriRo.Data;
using lorriRo.Elevations;
using OpenTK;
using OpenTK.Graphics;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace lorriRo
{
    public partial class AviationMap
    {
        public event Action ImagePainting
        {
            add
            {
                // The add accessor combines without a lock. It takes a snapshot, builds the
                // combined delegate, and stores it only if the field still equals the snapshot. If
                // another thread swapped the field in between, CompareExchange returns that newer
                // value and the loop retries on it. With a null field, Delegate.Combine(null,
                // value) yields value itself.
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.imagePainting;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Combine(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.imagePainting, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
            remove
            {
                // Mirror of add: Delegate.Remove drops the last matching entry. If value is not in
                // the list, the list comes back unchanged, so the swap still succeeds and the loop
                // ends.
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.imagePainting;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Remove(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.imagePainting, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
        }

        /// <summary>
        /// Backing field imagePainted is raised by RenderAviationMap only after TryRenderFrame
        /// reports a drawn frame; the accessors use the same compare-exchange retry as
        /// ImagePainting.
        /// </summary>
        public event Action ImagePainted
        {
            add
            {
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.imagePainted;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Combine(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.imagePainted, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
            remove
            {
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.imagePainted;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Remove(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.imagePainted, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
        }

        public void ExecuteAfterNextPaint(Action oneTimeAction)
        {
            // The closure carries both the map and the action, so RegisterCallback can reach this
            // instance; the registration runs through Lock.Execute with drawLock.
            var closure = new ActionQueueClosure();
            closure.map = this;
            closure.callback = oneTimeAction;
            Lock.Execute(this.drawLock, "set", new Action(closure.RegisterCallback));
        }

        public void RenderAviationMap()
        {
            // The frame id grows on every call, even when the map is paused or nothing is drawn,
            // so the save on ids 100, 200, 300 and so on follows calls rather than drawn frames.
            this.renderFrameId = this.renderFrameId + 1L;
            if ((this.renderFrameId%100L) == 0L)
            {
                lorriRo.Data.PersistentState persistByTime;
                persistByTime = AppState.StateStore;
                persistByTime.SaveIfNeeded(false);
            }

            // Recorded before the early returns; GetStateSummary prints it when it suspects a
            // stall.
            this.lastFrameTime = Time.ApplicationTime;
            if ((AppState.MapEventRouter.IsPaused) || (AppState.MapEventRouter.IsShuttingDown))
                return;
            if (this.ImageManager == null)
                return;
            // On a false result, forceDirtyOnRender stays set and ImagePainted is not raised, so
            // the forced refresh carries over to the next call.
            if (!this.TryRenderFrame())
            {
                return;
            }
            this.forceDirtyOnRender = false;
            if (this.imagePainted != null)
                this.imagePainted();

            // The screen-width update runs under drawLock. A failure there is only logged as a
            // warning, so it cannot undo a frame that was already painted.
            try
            {
                Lock.Execute(this.drawLock, "RenderMapPointerLayer",
                    delegate { this.UpdateApproximateScreenWidth(); });
            }
            catch (Exception ex)
            {
                Log.Warn(StringTable.Lookup(47624), new object[] { ex });
            }
        }

        /// <summary>
        /// Returns true only when a frame was drawn, either in instruments mode or through
        /// RenderFrame under GraphicsRenderingLock. Each gate check returns false before
        /// ImagePainting is raised, so painting handlers only fire for frames that will be drawn.
        /// </summary>
        private bool TryRenderFrame()
        {
            bool result;
            try
            {
                Time.UpdateApplicationTime();
                if (!this.IsRendering)
                {
                    result = false;
                    return result;
                }
                // The abort flag is consumed here: when set and EarliestTimeForNextRender has a
                // positive millisecond part, it is cleared and this single frame is skipped.
                if (this._abortInProgressRender &&
                    (AviationMap.EarliestTimeForNextRender.Milliseconds > 0L))
                {
                    this._abortInProgressRender = false;
                    result = false;
                    return result;
                }
                if (AppState.MapEventRouter.IsMinimized)
                {
                    result = false;
                    return result;
                }
                if (this.imagePainting != null)
                    this.imagePainting();

                // Instruments mode returns before the GraphicsRenderingLock path, so RenderFrame
                // is not called for these frames.
                if (this.IsInstrumentsMode)
                {
                    this.RenderInstrumentsMode();
                    result = true;
                    return result;
                }
                Lock.Execute(Constants.GraphicsRenderingLock, "CaptureCurrentGraphics",
                    delegate { this.RenderFrame(); });
                result = true;
                return result;
            }
            catch (Exception ex)
            {
                // Any failure while drawing is logged, a full GC.Collect is forced, and false is
                // returned, so the caller skips the ImagePainted event.
                Exception exception = ex;
                Log.Exceptions.Log("CaptureCurrentGraphics", exception);
                GC.Collect();
            }
            result = false;
            return result;
        }

        public void RefreshEntireUI()
        {
            // Marks every control dirty. forceDirtyOnRender is cleared again by RenderAviationMap
            // after the next successful frame.
            using (var enumerator = this.MapControls.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    MapControl mapControl = enumerator.Current;
                    mapControl.IsDirty = true;
                }
            }
            this.forceDirtyOnRender = true;
        }

        public void ExecuteOnNextTick(Action method)
        {
            // Without a platform instance, the action is dropped silently and never runs.
            if (Platform.Instance != null)
            {
                Platform.Instance.ExecuteOnNextTick(method);
            }
        }

        public void ExecuteOnMainThread(Action method)
        {
            var currentThread = Thread.CurrentThread;
            // When already on AppState.WorkerThread, the method runs inline. Otherwise it is
            // queued for the next tick and this call returns without waiting.
            if (currentThread == AppState.WorkerThread)
            {
                method();
                return;
            }
            ExecuteOnNextTick(method);
        }

        /// <summary>
        /// Blocking counterpart of ExecuteOnMainThread: off the worker thread, it queues the method
        /// and then waits for it to finish.
        /// </summary>
        public void InvokeOnMainThread(string reason, Action method)
        {
            var currentThread = Thread.CurrentThread;
            if (currentThread == AppState.WorkerThread)
            {
                method();
                return;
            }
            Log.Info("InvokeOnMainThread() for", reason);
            try
            {
                if (Platform.Instance == null)
                {
                    Log.Warn("AviationMap.InvokeOnMainThread() failed for {0}: {1}", reason, "no platform");
                    return;
                }
                // processed is captured by the queued delegate, which makes it shared between the
                // two threads; Volatile read and write keep the polling loop from caching a stale
                // false.
                var processed = false;
                ExecuteOnNextTick(delegate
                {
                    try
                    {
                        method();
                    }
                    finally
                    {
                        // Setting the flag in finally releases the waiting caller even when method
                        // throws on the other thread.
                        Volatile.Write(ref processed, true);
                    }
                });
                // Polls in 40 ms steps. Queueing failures are caught and logged below and never
                // reach the caller.
                while (!Volatile.Read(ref processed))
                {
                    Thread.Sleep(40);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("AviationMap.InvokeOnMainThread() failed for {0}: {1}", reason, ex.Message);
            }
        }

        private string GetStateSummary()
        {
            string summary = "";
            // A stall is assumed when presentation is rendering but renderFrameId has not moved
            // since the last call. Each such call raises drawFrameCount; any call where the id has
            // moved resets the count and remembers the new id.
            if (Presentation.IsRendering && this.lastBlockedTicks == this.renderFrameId)
            {
                this.drawFrameCount++;
                summary = string.Concat(new object[]
                {
                    summary, StringTable.Lookup(47768), this.lastBlockedTicks, StringTable.Lookup(47853),
                    this.lastFrameTime, StringTable.Lookup(47857), this._drawMapControlTimerTicks,
                    StringTable.Lookup(47863), this._isRenderMapInProgress.ToString(), StringTable.Lookup(47869),
                    this._isRenderAviationMapInProgress.ToString(), StringTable.Lookup(35801)
                });
                // Example: with EFIS inactive, the first stale call (count 1) clears both
                // in-progress flags; with EFIS active, the flags are cleared only from the second
                // stale call onward.
                if (this.drawFrameCount >= 1 && (!EFIS.Instance.IsActive || this.drawFrameCount >= 2))
                {
                    Log.Warn("MAP BROKEN?  TimesStaLE is  {0}", new object[]
                    {
                        this.drawFrameCount
                    });
                    this._isRenderAviationMapInProgress = false;
                    this._isRenderMapInProgress = false;
                }
            }
            else
            {
                this.drawFrameCount = 0;
                this.lastBlockedTicks = this.renderFrameId;
            }

            // lastDrawTicks rises once per RunRenderLoop iteration. If it differs from the value
            // seen last time, the loop is alive: the skip count is reset, the value stored, and
            // only the frame part of the summary is returned.
            if (this.lastCompletedTicks != this.lastDrawTicks)
            {
                this.drawSkipCount = 0;
                this.lastCompletedTicks = this.lastDrawTicks;
                return summary;
            }

            // The loop has not advanced since the previous call: the tick details are appended, a
            // rate-limited error is logged, and the render thread is restarted.
            this.drawSkipCount++;
            summary = string.Concat(new object[]
            {
                summary, StringTable.Lookup(42254), this.lastCompletedTicks, StringTable.Lookup(47853),
                this.drawStartTime, StringTable.Lookup(47857), this._drawMapControlTimerTicks,
                StringTable.Lookup(47863), this._isRenderMapInProgress.ToString(), StringTable.Lookup(47869),
                this._isRenderAviationMapInProgress.ToString()
            });
            Log.ErrorLimited(StringTable.Lookup(42350), new object[0]);
            this.RestartRenderThread();
            return summary;
        }

        private void RunRenderLoop()
        {
            // The closure keeps the last captured request. Comparing it with CurrentRenderRequest
            // below prevents the same request from being rendered twice.
            var request = new RenderRequestClosure();
            request.map = this;
            request.renderRequest = null;
            while (true)
            {
                try
                {
                    try
                    {
                        if (AppState.MapEventRouter.IsShuttingDown)
                        {
                            return;
                        }
                        // Counted before any pause or readiness check, so the counter moves even
                        // while idle; GetStateSummary reads it as the heartbeat of this loop. A
                        // continue skips the 15 ms sleep at the bottom, but the finally block
                        // still runs.
                        this.lastDrawTicks++;
                        this.drawStartTime = Time.ApplicationTime;
                        Time.UpdateApplicationTime();
                        if (AppState.MapEventRouter.IsPaused)
                        {
                            Thread.Sleep(500);
                            continue;
                        }
                        if (!AppState.Map.IsRendering)
                        {
                            Thread.Sleep(20);
                            continue;
                        }
                        if ((!Presentation.IsRendering) || (!AppServices.IsGraphicsReady))
                        {
                            Thread.Sleep(20);
                            continue;
                        }
                        // In full-screen EFIS mode, iterations are skipped without sleeping until
                        // ApplicationTime reaches drawEndTime, which is then reset from
                        // Time.FromSeconds(3).
                        if (EFIS.Instance.IsActive && EFIS.Instance.IsFullScreen)
                        {
                            if (Time.ApplicationTime < this.drawEndTime)
                            {
                                continue;
                            }
                            this.drawEndTime = Time.FromSeconds(3);
                        }

                        // A render starts only when a request exists, it differs from the one
                        // captured last time, and no abort is pending.
                        if (this.CurrentRenderRequest != null &&
                            request.renderRequest != this.CurrentRenderRequest &&
                            !this._abortInProgressRender)
                        {
                            // The request is read under renderLock, the same lock QueueRender
                            // uses, and it is checked again for null after capture.
                            Lock.Execute(this.renderLock, "Read", new Action(request.CaptureRenderRequest));
                            if (request.renderRequest != null)
                            {
                                var result = new RenderResultClosure();
                                result.context = request;
                                this._isRenderMapInProgress = true;
                                this.TapOrigin = Platform.Instance.MousePosition;
                                var renderBegin = this.renderBeginHandler;
                                if (renderBegin != null)
                                {
                                    renderBegin(this.CurrentRenderRequest);
                                }
                                this.CurrentMap.UpdateThrobbingLayer();
                                DebugTimer.StartEvent("RenderAviationMap");
                                result.results = this.CurrentMap.Render(result.context.renderRequest);
                                this.RenderGisMapCount++;
                                DebugTimer.EndEvent("RenderAviationMap");
                                // The quad tree, sector tree and elevation caches are trimmed
                                // after every render, whether or not its results end up applied.
                                QuadTreeInstanceRegistry.CleanCaches();
                                SectorTreeRegistry.CleanCaches();
                                ElevationService.Instance.CleanCaches();
                                // Waits for _isRenderAviationMapInProgress to clear, sleeping 10
                                // ms per try: 4 tries (about 40 ms) in QuickDrawMode, otherwise 12
                                // (about 120 ms). If the flag never clears, the results are
                                // dropped. Aborted results are applied only while
                                // _abortInProgressRender is set; otherwise the loop breaks at
                                // once.
                                for (var attempts = this.QuickDrawMode ? 4 : 12; attempts > 0; attempts--)
                                {
                                    if (result.results.Aborted && (!this._abortInProgressRender))
                                    {
                                        break;
                                    }
                                    if (this._isRenderAviationMapInProgress)
                                    {
                                        Thread.Sleep(10);
                                        continue;
                                    }
                                    var renderComplete = this.renderCompleteHandler;
                                    if (renderComplete != null)
                                    {
                                        renderComplete(result.results);
                                    }
                                    // InputSequence is raised once for each applied result, just
                                    // before the results are passed to Presentation.Invoke.
                                    this.InputSequence++;
                                    Presentation.Invoke("ImagePainting", new Action(result.ApplyResults));
                                    var completedCallback = this.renderCompletedCallback;
                                    if (completedCallback != null)
                                    {
                                        completedCallback();
                                    }
                                    break;
                                }
                                // One-shot chain: the next-render handler runs and is cleared,
                                // whether or not results were applied. The after-next handler then
                                // moves into its place, and SetMapChanged asks for another render.
                                // Example: with A on OnNextMapRender and B on
                                // OnMapRenderAfterNext, A runs after this render and B after the
                                // following one.
                                if (this.drawCompleteCallback != null)
                                {
                                    var nextRenderAction = this.drawCompleteCallback;
                                    this.drawCompleteCallback = null;
                                    nextRenderAction();
                                }

                                if (this.drawFailedCallback != null)
                                {
                                    this.drawCompleteCallback = this.drawFailedCallback;
                                    this.drawFailedCallback = null;
                                    this.SetMapChanged("_nextOneTimePaintAction");
                                }
                                AppState.MapEventRouter.IsOpenGLIconsDirty = false;
                            }
                        }
                        else if (!this.IsMapDragging)
                        {
                            // Between requests, and while the map is not being dragged, only the
                            // throbbing layer is redrawn; it is passed on only when a bitmap came
                            // back.
                            var layer = new BitmapClosure();
                            layer.context = request;
                            layer.bitmap = this.CurrentMap.RenderThrobbingLayer();
                            if (layer.bitmap != null)
                            {
                                Presentation.Invoke("RenderThrobbingLayer", new Action(layer.ApplyBitmap));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and the loop keeps running; only a shutdown ends it.
                        Log.Exceptions.Log(StringTable.Lookup(45778), ex);
                    }
                }
                finally
                {
                    // Runs after every iteration, including continue paths, so an abort request or
                    // a center change lasts for at most one pass.
                    this.centerChanged = false;
                    this._isRenderMapInProgress = false;
                    this._abortInProgressRender = false;
                }
                Time.UpdateApplicationTime();
                Thread.Sleep(15);
                // Touch input blocked until the next render is let through again after each pass.
                if (this.IsTouchDisabledUntilNextRender)
                {
                    this.IsTouchDisabledUntilNextRender = false;
                }
            }
        }

        public bool IsOnNextMapRenderNull
        {
            // True when no OnNextMapRender handler is waiting, since that event's backing field is
            // drawCompleteCallback.
            get { return this.drawCompleteCallback == null; }
        }

        /// <summary>
        /// Handlers land in drawCompleteCallback. RunRenderLoop invokes them once after a render
        /// and then clears the field, so each handler fires a single time.
        /// </summary>
        public event Action OnNextMapRender
        {
            add
            {
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.drawCompleteCallback;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Combine(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.drawCompleteCallback, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
            remove
            {
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.drawCompleteCallback;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Remove(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.drawCompleteCallback, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
        }

        /// <summary>
        /// Handlers land in drawFailedCallback. After a render, RunRenderLoop moves them into
        /// drawCompleteCallback and requests another render, so they fire after the render
        /// following the next one.
        /// </summary>
        public event Action OnMapRenderAfterNext
        {
            add
            {
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.drawFailedCallback;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Combine(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.drawFailedCallback, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
            remove
            {
                Action updated;
                Action snapshot;
                Action oldCombinedEventHandler = this.drawFailedCallback;
                do
                {
                    snapshot = oldCombinedEventHandler;
                    updated = (Action)Delegate.Remove(snapshot, value);
                    oldCombinedEventHandler = Interlocked.CompareExchange<Action>(
                        ref this.drawFailedCallback, updated, snapshot);
                } while (oldCombinedEventHandler != snapshot);
            }
        }

        private void QueueRender(string reason)
        {
            var closure = new MapChangedClosure();
            closure.map = this;
            closure.reason = reason;
            try
            {
                // The overlay flag is copied from IsTrackUpPending before the render closure runs,
                // so the queued render sees the pending track-up state.
                if (this.IsTrackUpPending != this.isDrawOverlayEnabled)
                {
                    this.isDrawOverlayEnabled = this.IsTrackUpPending;
                }
                // The closure carries the map and the reason string and runs under renderLock, the
                // lock RunRenderLoop takes when reading the request; a failure is logged and not
                // rethrown.
                Lock.Execute(this.renderLock, "BeginCopyFromBackBuffer", new Action(closure.RenderMap));
            }
            catch (Exception ex)
            {
                Log.Exceptions.Log("Handled TallyUpBackgroundGraphics Exception", ex);
            }
        }
    }
}
