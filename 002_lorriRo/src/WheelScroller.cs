/*
 * Turns vertical pointer drags into a velocity in pixels per second, then into a decaying scroll
 * Offset. BeginScroll resets state on press, and TrackPointer blends each move's speed into
 * Velocity. CheckIdle drops that velocity on release when it is stale or slow. UpdateInertia,
 * reached through OnTimerTick, derives Offset from the time since BeginScroll, decays Velocity,
 * pulls back overshoot past 0 or MaxOffset, and stops once Velocity is small.
 */
using System;

using lorriRo;

internal class WheelScroller
{
    private int lastY;
    private int lastTime;
    private int lastElapsed;
    private int lastDelta;
    /// <summary>
    /// Signed pixels per second; positive values move Offset below TargetOffset.
    /// </summary>
    internal float Velocity = 0;
    private ITimer timer;
    private bool isPointerDown = false;

    private int startStep;

    private int downY;
    private bool isAnimating = false;

    private int releaseMarker = -1;

    /// <summary>
    /// int.MaxValue makes the first comparison in UpdateInertia count as a change.
    /// </summary>
    private int lastOffset = int.MaxValue;
    /// <summary>
    /// int.MinValue marks that the still-offset reset has already run.
    /// </summary>
    private int lastOffsetChangeTime = -1;
    private bool isUpdating = false;
    public int Offset;
    private ScrollSettings settings = new ScrollSettings();
    /// <summary>
    /// Time at which speed first read zero while velocity remained; -1 while moving.
    /// </summary>
    private int stillSince = -1;
    private int startTime = -1;
    private int lastTickTime = -1;

    public WheelScroller()
    {
        if (timer == null) { timer = null; }
    }

    /// <summary>
    /// Frees the timer if ReleaseTimer was not called.
    /// </summary>
    ~WheelScroller()
    {
        if (timer != null) { ReleaseTimer(); }
    }

    public void ReleaseTimer()
    {
        // The timer is disabled before disposal and then nulled, so repeated calls do nothing.
        if (timer != null) {
            timer.Enabled = false;
            timer.Dispose();
            timer = null;
        }
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        UpdateInertia();
    }

    public void BeginScroll(int x, int y)
    {
        isPointerDown = true;
        lastY = y;
        downY = y;
        // Velocity from a previous fling must not carry into the new drag.
        Velocity = 0;

        startTime = System.Environment.TickCount;
        // -1 makes the first inertia tick decay over the whole time since the press.
        lastTickTime = -1;
        startStep = settings.InitialStep;
    }

    public void CheckIdle(int x, int y)
    {
        int elapsed = Environment.TickCount - lastTime;

        // A release more than 150 ms after the last move, or slower than 120 px/s, gets no fling.
        if (elapsed > 150) {
            Velocity = 0;
        }
        else if (Math.Abs(Velocity) < 120) { Velocity = 0; }

        isPointerDown = false;
    }

    public void TrackPointer(int x, int y)
    {
        int delta = y - lastY;
        int now = System.Environment.TickCount;
        int elapsed = now - lastTime;

        // Two moves in the same tick: elapsed falls back to lastElapsed to avoid dividing by zero,
        // and deltas are added.
        if (elapsed == 0) {
            elapsed = Math.Max(lastElapsed, 1);
            delta = lastDelta + delta;
        }

        // Speed is 1000 * delta / elapsed: 6 pixels in 10 ms gives 600 px/s.
        int speed = CalculateSpeed(lastY + delta, lastY, elapsed);

        // Zero speed lasting more than 100 ms while velocity remains cancels the velocity.
        if (speed == 0 && Velocity != 0) {
            if (stillSince == -1) {
                stillSince = now;
            }
            else {
                if (now - stillSince > 100) {
                    Velocity = 0;
                }
            }
        }
        else {
            stillSince = -1;
        }

        // Weighted average of three parts new speed to one part old: speed 600 with Velocity 200
        // gives 500.
        Velocity = (speed * 3 + Velocity) / 4;
        lastY = y;
        lastDelta = delta;
        lastTime = now;
        lastElapsed = elapsed;
    }

    private void ResetInertia()
    {
    }

    private void EndInertia()
    {
    }

    private void UpdateInertia()
    {
        // Prevents reentry; the finally block clears the flag even after an exception.
        if (isUpdating) {
            return;
        }

        try {
            isUpdating = true;
            // While the pointer is held or scrolling is suppressed, the offset is watched instead
            // of animated.
            if (isPointerDown || settings.SuppressScroll) {
                AviationMap.SetEarliestTimeForNextRender(StringTable.Lookup(115884), 250);

                lastElapsed = -1;
                int now = Environment.TickCount;

                // Any offset change restarts the 120 ms stillness window.
                if (lastOffset != Offset) {
                    lastOffsetChangeTime = now;
                    lastOffset = Offset;
                    return;
                }

                // Holding still for more than 120 ms zeroes velocity once.
                if (now - lastOffsetChangeTime > 120 && lastOffsetChangeTime != int.MinValue) {
                    Velocity = 0;
                    ResetInertia();
                    lastOffsetChangeTime = int.MinValue;
                }

                return;
            }

            if (Velocity == 0 && !settings.UseFastDecay) {
                if (isAnimating) {
                    isAnimating = false;
                    EndInertia();
                }

                return;
            }

            AviationMap.SetEarliestTimeForNextRender(StringTable.Lookup(115846), 250);
            // Velocity is multiplied by decayBase per 400 ms: base 0.5 over 200 ms gives about
            // 0.707.
            double decayBase = settings.UseFastDecay ? 0.012 : 0.5;
            isAnimating = true;
            int tickNow = Environment.TickCount;
            int elapsed = tickNow - startTime;

            if (elapsed == 0) {
                return;
            }

            int tickElapsed = lastTickTime == -1 ? elapsed : tickNow - lastTickTime;
            lastTickTime = tickNow;

            // Offset is TargetOffset minus the distance covered since BeginScroll at the current
            // velocity: Velocity 500 over 100 ms gives 50, so a TargetOffset of 50 yields 0.
            int distance = (int)Math.Round(elapsed * this.Velocity / 1000F);
            Offset = settings.TargetOffset - distance;
            float decay = (float)Math.Pow(decayBase, tickElapsed / 400.0);
            Velocity *= decay;

            if (!isPointerDown) {
                // Overshoot is pulled back by the decay: Offset 110 with MaxOffset 100 and decay
                // 0.5 gives 104, and Offset -10 gives -4.
                if (Offset > settings.MaxOffset) {
                    int overshoot = Offset - settings.MaxOffset;
                    overshoot--;
                    overshoot = (int)(overshoot * decay);
                    Offset = settings.MaxOffset + overshoot;
                }
                else if (Offset < 0) {
                    Offset = -(int)((-Offset - 1) * decay);
                }
            }

            // Below 42 px/s the motion stops, and the next tick ends the animation.
            if (Math.Abs(Velocity) < 42) {
                Velocity = 0;
            }
        }
        catch (Exception ex) {
            Log.Error(StringTable.Lookup(115936), Velocity, ex);
        }
        finally {
            isUpdating = false;
        }
    }

    /// <summary>
    /// elapsed must be nonzero; TrackPointer substitutes at least 1 when two moves share a tick.
    /// </summary>
    int CalculateSpeed(int current, int previous, int elapsed)
    {
        int delta = current - previous;
        return (1000 * delta) / elapsed;
    }

    /// <summary>
    /// InitialStep is copied at BeginScroll, TargetOffset is the base that Offset counts down from,
    /// and MaxOffset bounds overshoot.
    /// </summary>
    public class ScrollSettings
    {
        public bool SuppressScroll = false;

        public bool UseFastDecay = false;
        public int InitialStep = 40;
        public int TargetOffset = 50;
        public int MaxOffset = 100;
        public ScrollSettings() { }
    }
}
