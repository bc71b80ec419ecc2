/*
 * Runs countdown timers that start, hold and expire with changes in flight phase, shows them on up
 * to five instrument slots, and lets the user edit them in a panel and a dialog. A static Tick is
 * first scheduled by the static constructor and then reschedules itself about once a second. Each
 * Tick moves every timer in AllTimers through the Idle, Running, Paused and Expired states, then
 * calls RefreshSlots to pair registered TimerInstrument objects with timers. An expiry plays a
 * sound and flags the timer's TimerAlert, which the alert updater keeps in the active alerts until
 * acknowledgement and a short snooze retire it. TimerPanel and TimerEditDialog change timers and
 * call SaveTimers, which writes all timers as one '~'-joined string into SavedState; LoadTimers
 * rebuilds AllTimers from that string. The timer list, slot arrays and the panel and dialog
 * instances are static, so every piece reads and writes the same shared state.
 */
using System;
using System.Collections.Generic;
using System.Text;

using lorriRo;
using lorriRo.Alerting;
using lorriRo.MapControls;

using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using PopupMenu = lorriRo.Application.PopupMenu;

internal partial class CountdownTimer
{
    /// <summary>
    /// Filled once by the static constructor from the string table: two kind labels and three mode
    /// labels.
    /// </summary>
    public static string[] KindLabels;
    public static string[] ModeLabels;
    public string Name;
    /// <summary>
    /// The duration that Reset restores; RemainingSeconds counts down from it, and the edit dialog
    /// changes it only while the timer is not running or paused.
    /// </summary>
    public int TotalSeconds;
    public TimerKind Kind;
    public TimerMode Mode;
    public bool IsEnabled;
    /// <summary>
    /// Position in AllTimers, set by LoadTimers and renumbered by TimerPanel.Reindex after a
    /// deletion.
    /// </summary>
    public int Index;
    /// <summary>
    /// The instrument currently showing this timer, set by the slot assignment in RefreshSlots or
    /// by TimerInstrument.OnTimerSelected; may be null. UpdateDisplay marks it dirty so it redraws.
    /// </summary>
    public TimerInstrument Instrument;
    /// <summary>
    /// Instrument slot index. Values above 0 mean assigned; 0 (the default and the value after
    /// unchecking in the panel) and -1 (set when an instrument drops the timer) both mean
    /// unassigned. It is also used as an array index, so an assigned value must stay below
    /// SlotCount.
    /// </summary>
    public int Slot;
    /// <summary>
    /// In AssignSlotTimers an idle locked timer can take a slot's instrument from an idle unlocked
    /// one, and IsRelevant keeps the instrument of an idle locked timer visible.
    /// </summary>
    public bool IsLocked;
    /// <summary>
    /// Rewritten on every Tick from Advance's blink output; true while an enabled, running timer is
    /// held on the ground instead of counting down.
    /// </summary>
    public bool IsBlinking;
    public TimerState State;
    public int RemainingSeconds;
    /// <summary>
    /// Set by Acknowledge so a second acknowledgement of the same expiry does nothing; cleared by
    /// Expire and Reset.
    /// </summary>
    public bool IsSilenced;
    /// <summary>
    /// Text shown on instruments and used as the base text of the panel's time field; rebuilt by
    /// UpdateDisplay.
    /// </summary>
    public string DisplayText;
    public bool IsSelected;
    public TimerAlert Alert;
    /// <summary>
    /// Moment of the last expiry. ElapsedSeconds counts from it, and a zero value means the timer
    /// has never expired.
    /// </summary>
    public Time StartTime;

    /// <summary>
    /// The latest flight phase numbered above 1. It starts as OnGround, so the first phase numbered
    /// above 2 that Tick sees counts as a takeoff.
    /// </summary>
    private static FlightPhase lastFlightPhase;
    /// <summary>
    /// Application time of the previous Tick; zero until the first call.
    /// </summary>
    private static Time lastTickTime;
    /// <summary>
    /// Milliseconds of rounding error carried between ticks, positive or negative, so whole-second
    /// steps stay in line with real time.
    /// </summary>
    private static int tickRemainder;
    private static int tickCount;
    /// <summary>
    /// Timers that were handed to free instruments in the previous refresh, kept so the pairing
    /// stays stable while the picked set is unchanged.
    /// </summary>
    private static List<CountdownTimer> assignedTimers;
    /// <summary>
    /// Timers picked for free instruments during the current RefreshSlots; emptied once
    /// AssignPendingTimers has used them.
    /// </summary>
    private static List<CountdownTimer> pendingTimers;
    /// <summary>
    /// Registered instruments whose slot has no assigned timer this refresh; they receive picked
    /// timers in order.
    /// </summary>
    private static List<TimerInstrument> freeInstruments;
    private static List<TimerInstrument> usedInstruments;
    /// <summary>
    /// Per slot index, the timer that owns that slot this refresh; copied into
    /// TimerInstrument.SlotAssignments at the end of RefreshSlots.
    /// </summary>
    private static CountdownTimer[] slotTimers;
    /// <summary>
    /// Master list of timers. Its order decides which timer wins a slot, tie-breaks in
    /// PickNextTimer, and the order of panel rows and menus.
    /// </summary>
    public static List<CountdownTimer> AllTimers;
    /// <summary>
    /// Serialized form of all timers written by SaveTimers and read by LoadTimers; its initial
    /// value comes from the string table.
    /// </summary>
    public static string SavedState;
    /// <summary>
    /// Size of every slot array here and in TimerInstrument, so valid slot indexes are 0 to 4.
    /// </summary>
    private const int SlotCount = 5;
    /// <summary>
    /// Offset between instrument type numbers and slot indexes: slot = type − 39 and type = slot +
    /// 39.
    /// </summary>
    private const int FirstTimerInstrument = 39;
    /// <summary>
    /// Reused by each SaveTimers call; its length is reset to zero before building.
    /// </summary>
    private static StringBuilder saveBuilder;

    /// <summary>
    /// A new timer is idle with its full time remaining, unassigned, and has its own alert.
    /// </summary>
    public CountdownTimer(string name, int seconds)
    {
        Name = name;
        TotalSeconds = seconds;
        RemainingSeconds = seconds;
        State = TimerState.Idle;
        Alert = new TimerAlert(this);
        // Fills DisplayText right away so it is never null; Instrument is still null here, so no
        // instrument is marked dirty.
        UpdateDisplay();
    }

    /// <summary>
    /// Slot 0 counts as unassigned as well, so the slot-0 instrument never receives a timer through
    /// Slot, only a timer picked by PickNextTimer.
    /// </summary>
    public bool IsUnassigned
    {
        get { return Slot <= 0; }
    }

    public bool IsAssigned
    {
        get { return Slot > 0; }
    }

    /// <summary>
    /// Maps the slot back to an instrument type, e.g. Slot 2 gives type 41;
    /// TimerPanel.OnSlotSelected performs the inverse.
    /// </summary>
    public InstrumentType InstrumentKind
    {
        get { return (InstrumentType)(Slot + FirstTimerInstrument); }
    }

    public override string ToString()
    {
        // Diagnostic text built from the name, the remaining seconds and the total seconds.
        return string.Concat(new object[] { StringTable.Lookup(1863), Name, StringTable.Lookup(36245), RemainingSeconds, StringTable.Lookup(1870), TotalSeconds, StringTable.Lookup(1875) });
    }

    public bool IsRunning
    {
        // Includes Paused. The edit dialog uses this to decide between editing the remaining time
        // and the total time.
        get { return State == TimerState.Running || State == TimerState.Paused; }
    }

    public bool IsCountingDown
    {
        get { return State == TimerState.Running; }
    }

    public bool IsPaused
    {
        get { return State == TimerState.Paused; }
    }

    public bool IsExpired
    {
        get { return State == TimerState.Expired; }
    }

    public bool IsIdle
    {
        get { return State == TimerState.Idle; }
    }

    public bool IsAttentionRequired
    {
        // True for an expired timer, or for one counting down that is not being held on the
        // ground. PickNextTimer ranks these timers first for free instruments.
        get
        {
            if (IsExpired)
                return true;
            if (State == TimerState.Running)
                return !IsBlinking;
            return false;
        }
    }

    /// <summary>
    /// An expired timer shows the time since expiry wrapped in two lookup strings; any other timer
    /// shows its remaining time.
    /// </summary>
    private void UpdateDisplay()
    {
        if (IsExpired)
        {
            string elapsed = FormatTime(ElapsedSeconds());
            DisplayText = StringTable.Lookup(1881) + elapsed + StringTable.Lookup(36853);
        }
        else
        {
            DisplayText = FormatTime(RemainingSeconds);
        }

        // Marking the attached instrument dirty makes it pick up the new text.
        if (Instrument != null)
            Instrument.IsDirty = true;
    }

    /// <summary>
    /// Zero or negative input returns one fixed lookup string. Under an hour the result is minutes,
    /// separator, then padded seconds; otherwise hours, separator, minutes, separator, seconds,
    /// with minutes and seconds using the same format string. Example: 3725 splits into hours 1,
    /// minutes 2 and seconds 5, so the hours form is used.
    /// </summary>
    public static string FormatTime(int seconds)
    {
        if (seconds <= 0)
            return StringTable.Lookup(1884);

        int hours, minutes, secs;
        SplitTime(seconds, out hours, out minutes, out secs);
        if (hours <= 0)
            return string.Concat((object)minutes, (object)StringTable.Lookup(34939), (object)secs.ToString(StringTable.Lookup(55957)));

        return string.Concat(new object[] { hours, StringTable.Lookup(34939), minutes.ToString(StringTable.Lookup(55957)), StringTable.Lookup(34939), secs.ToString(StringTable.Lookup(55957)) });
    }

    public int ElapsedSeconds()
    {
        // Gives 0 when the timer has never expired.
        if (StartTime.Milliseconds == 0L)
            return 0;
        // The millisecond difference is cast to int before an integer division, so 2500 ms gives
        // 2.
        return (int)(Time.ApplicationTime.Milliseconds - StartTime.Milliseconds) / 1000;
    }

    /// <summary>
    /// Minutes come from the remainder after whole hours, so they stay in 0–59. Example: 3725 gives
    /// rest 125, seconds 5, minutes 2, hours 1; 125 gives 0, 2 and 5.
    /// </summary>
    public static void SplitTime(int totalSeconds, out int hours, out int minutes, out int seconds)
    {
        int rest = totalSeconds % 3600;
        seconds = rest % 60;
        minutes = rest / 60;
        // For totals under 3600 the division would also yield 0; the comparison only makes that
        // explicit.
        hours = totalSeconds < 3600 ? 0 : totalSeconds / 3600;
    }

    /// <summary>
    /// Creates the shared lists and slot arrays before any use, then schedules the first Tick 5
    /// seconds later. From then on, each Tick schedules the next one.
    /// </summary>
    static CountdownTimer()
    {
        KindLabels = new string[] { StringTable.Lookup(1953), StringTable.Lookup(1970) };
        ModeLabels = new string[] { StringTable.Lookup(1940), StringTable.Lookup(2031), StringTable.Lookup(1995) };
        lastFlightPhase = FlightPhase.OnGround;
        assignedTimers = new List<CountdownTimer>();
        pendingTimers = new List<CountdownTimer>();
        freeInstruments = new List<TimerInstrument>();
        usedInstruments = new List<TimerInstrument>();
        slotTimers = new CountdownTimer[SlotCount];
        AllTimers = new List<CountdownTimer>();
        SavedState = StringTable.Lookup(1930);
        saveBuilder = new StringBuilder();
        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(5), new Action(Tick));
    }

    /// <summary>
    /// Advances all timers once per scheduled callback. Tick converts the real elapsed time into
    /// whole seconds, works out takeoff and ground conditions from the flight phase, lets each
    /// timer step, and refreshes instruments and the panel.
    /// </summary>
    public static void Tick()
    {
        tickCount = tickCount + 1;

        // On the first call lastTickTime is zero, so the difference would be the whole application
        // time; the first tick is counted as exactly one second instead.
        bool firstTick = lastTickTime.Milliseconds == 0L;
        int elapsed = (int)(Time.ApplicationTime.Milliseconds - lastTickTime.Milliseconds);
        lastTickTime = Time.ApplicationTime;
        if (firstTick)
            elapsed = 1000;

        int total = elapsed + tickRemainder;
        // Rounds to the nearest whole second and carries the error. Example: 1040 ms with no carry
        // gives 1 second, a carry of 40 and a next call 960 ms away. 1600 ms gives 2 seconds, a
        // carry of −400 and a next call 1400 ms away, so late callbacks are caught up and early
        // ones are slowed.
        int seconds = (int)Math.Round((double)(total * 0.001f));
        int remainder = total - 1000 * seconds;
        tickRemainder = remainder;
        // The next call is scheduled before the timers are processed, so it is already queued if
        // anything below throws.
        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1000 - remainder), new Action(Tick));

        // tookOff is true on a tick whose phase number is above 2 while the remembered phase is
        // OnGround. onGround is true while both the current and the remembered phase are numbered
        // 2 or below.
        FlightPhase phase = FlightPhaseManager.Instance.CurrentPhase;
        bool tookOff = lastFlightPhase == FlightPhase.OnGround && (int)phase > 2;
        bool onGround = (int)phase <= 2 && !((int)lastFlightPhase > 2);
        // Phases 0 and 1 leave the remembered phase unchanged. So after a takeoff, tookOff can
        // fire again only once a phase equal to OnGround has been stored here.
        if ((int)phase > 1)
            lastFlightPhase = phase;

        bool changed = false;
        // Each timer steps by the same number of seconds, and its blink output replaces
        // IsBlinking, so a hold ends on the first tick its condition fails.
        foreach (CountdownTimer timer in AllTimers)
        {
            bool blink;
            changed |= timer.Advance(seconds, tookOff, onGround, out blink);
            timer.IsBlinking = blink;
        }

        // If any timer reported a change, every instrument is marked dirty after slot assignment
        // runs again, and a visible panel refreshes its time fields.
        if (changed)
        {
            TimerInstrument.ReleaseInstruments();
            TimerPanel.HidePanel();
        }

        // Runs on every tick whether or not anything changed, so slot pairing follows state
        // changes within about a second.
        RefreshSlots();
    }

    /// <summary>
    /// Steps one timer by this tick's seconds and returns whether displays should refresh. A timer
    /// can pass through several blocks in one call; for example, an idle OnTakeoff timer is started
    /// on the takeoff tick and counts down in that same call. blink is set only for an enabled
    /// running timer held on the ground.
    /// </summary>
    private bool Advance(int seconds, bool tookOff, bool onGround, out bool blink)
    {
        blink = false;

        if (State == TimerState.Idle)
        {
            // Idle manual timers report no change and never start on their own.
            if (Kind == TimerKind.Manual)
                return false;
            // Other idle timers start only on the takeoff tick. One that does not start falls
            // through to the not-Running return and reports true.
            if (tookOff)
                Start();
        }

        if (State == TimerState.Expired)
        {
            // Refreshes the time-since-expiry text on every tick while the timer stays expired.
            UpdateDisplay();
            // An expired timer stays expired and reports true unless this is a takeoff tick and it
            // is an OnTakeoff timer; then it restarts at full time and counts down below.
            if (!tookOff || Kind != TimerKind.OnTakeoff)
                return true;
            Restart();
        }

        if (State == TimerState.Paused)
        {
            // Both operands are always evaluated. A paused timer resumes only when enabled and on
            // the takeoff tick. One with no time left, which Acknowledge leaves behind in Pause
            // mode, restarts at full time instead of resuming at zero. Otherwise it reports no
            // change.
            if (IsEnabled & tookOff)
            {
                if (RemainingSeconds <= 0)
                    Restart();
                else
                    Start();
            }
            else
                return false;
        }

        // Idle timers that did not start and expired timers that restarted never reach here
        // without being Running; anything else not running reports true without counting.
        if (State != TimerState.Running)
            return true;

        // An enabled running timer does not count down while both phases are on the ground; it
        // blinks instead. Example: an enabled timer started by hand before departure holds its
        // time until the first tick after the phase rises above 2.
        if (IsEnabled & onGround)
        {
            blink = true;
            return true;
        }

        // seconds can be 0, 1 or more depending on the rounding carry in Tick.
        RemainingSeconds -= seconds;
        UpdateDisplay();
        // Time can overshoot below zero by part of a tick; Expire runs once, since later ticks
        // return early while the timer is Expired.
        if (RemainingSeconds <= 0)
            Expire();
        return true;
    }

    /// <summary>
    /// Returns to Idle with full time and clears the silence and blink flags. A still-active alert
    /// gets OnStale. StartTime keeps its last expiry value.
    /// </summary>
    public void Reset()
    {
        State = TimerState.Idle;
        RemainingSeconds = TotalSeconds;
        IsSilenced = false;
        IsBlinking = false;
        UpdateDisplay();
        if (Alert.IsActive)
            Alert.OnStale();
    }

    /// <summary>
    /// Changes only the state; remaining time, display and alert are untouched, so a paused timer
    /// resumes from where it stopped and the next Tick does the counting.
    /// </summary>
    public void Start()
    {
        State = TimerState.Running;
    }

    public void Pause()
    {
        // Leaving Running also means the next Tick no longer decrements; clearing IsBlinking drops
        // the hold marking at once.
        State = TimerState.Paused;
        IsBlinking = false;
        UpdateDisplay();
    }

    /// <summary>
    /// A full countdown from TotalSeconds; Reset also marks an active alert stale before the state
    /// becomes Running.
    /// </summary>
    public void Restart()
    {
        Reset();
        Start();
    }

    /// <summary>
    /// Reached from TimerAlert.OnAcknowledgedChanged. Timers that are not expired, and repeat
    /// acknowledgements, are ignored. Restart-mode timers begin a new full countdown. Pause-mode
    /// timers are left Paused with zero or less time, so the start button offers a restart and the
    /// next enabled takeoff restarts them.
    /// </summary>
    public void Acknowledge()
    {
        if (!IsExpired)
            return;
        if (IsSilenced)
            return;

        IsSilenced = true;
        if (Mode == TimerMode.Restart)
            Restart();
        else
            Pause();
        // Refreshes this timer's row if the panel is open and visible.
        TimerPanel.ShowFor(this);
    }

    /// <summary>
    /// Called from Advance when time runs out. StartTime marks the expiry for the count-up display,
    /// and IsSilenced is cleared so this expiry can be acknowledged. Alert.Acknowledge only raises
    /// the alert's triggered flag; the updater turns that into an Inform severity on its next pass.
    /// </summary>
    public void Expire()
    {
        AlertSounds.Instance.PlaySound(AlertSounds.SoundID.NewAlertInfo);
        StartTime = Time.ApplicationTime;
        IsSilenced = false;
        State = TimerState.Expired;
        Alert.Acknowledge();
        TimerPanel.ShowFor(this);
    }

    /// <summary>
    /// Removes the timer from the shared list; the Index of the timers after it is not renumbered
    /// here.
    /// </summary>
    public void Unregister()
    {
        AllTimers.Remove(this);
    }

    /// <summary>
    /// Rebuilds which timer each of the five instrument slots shows. Timers carrying a slot claim
    /// it first. Each registered instrument with no owner receives one unassigned timer chosen by
    /// PickNextTimer. The owners are then published in TimerInstrument.SlotAssignments. It runs on
    /// every Tick and from ReleaseInstruments.
    /// </summary>
    public static void RefreshSlots()
    {
        pendingTimers.Clear();
        freeInstruments.Clear();
        usedInstruments.Clear();

        for (int i = 0; i < SlotCount; i++)
            slotTimers[i] = null;

        // The first timer in AllTimers order holding a given slot fills it here; AssignSlotTimers
        // later settles competing timers for the same slot.
        foreach (CountdownTimer timer in AllTimers)
        {
            if (timer.IsAssigned && slotTimers[timer.Slot] == null)
                slotTimers[timer.Slot] = timer;
        }

        for (int i = 0; i < SlotCount; i++)
        {
            // Instances is indexed by slot, so entry i is the instrument registered for slot i.
            TimerInstrument instrument = TimerInstrument.Instances[i];
            if (instrument != null)
            {
                if (slotTimers[i] != null)
                {
                    usedInstruments.Add(instrument);
                }
                else
                {
                    freeInstruments.Add(instrument);
                    // One pick per free instrument, and each pick excludes timers already picked,
                    // so N free instruments receive at most N distinct timers.
                    PickNextTimer(pendingTimers);
                }
            }
            else
            {
                // No instrument is registered for this slot, so its published timer is cleared;
                // the final loop below writes every slot again anyway.
                TimerInstrument.SlotAssignments[i] = null;
            }
        }

        // Free instruments belong to slots with no owner, and AssignSlotTimers only touches slots
        // that have owners, so the two steps work on different instruments.
        AssignPendingTimers();
        AssignSlotTimers();

        // Only timers that carry a slot appear here; timers handed to free instruments leave their
        // slot entry null.
        for (int i = 0; i < SlotCount; i++)
            TimerInstrument.SlotAssignments[i] = slotTimers[i];
    }

    /// <summary>
    /// Attaches each timer with a slot to that slot's instrument, walking AllTimers in order. The
    /// first timer seen for a slot takes the instrument outright. A later one takes it only if the
    /// instrument's current timer is idle and either this timer is not idle, or both are idle and
    /// only this one is locked; otherwise its Instrument becomes null. Example: on slot 2 an idle
    /// unlocked timer followed by a running one ends with the running timer shown.
    /// </summary>
    private static void AssignSlotTimers()
    {
        List<int> claimedSlots = new List<int>(SlotCount);
        foreach (CountdownTimer timer in AllTimers)
        {
            if (!timer.IsAssigned)
                continue;

            int slot = timer.Slot;
            TimerInstrument instrument = TimerInstrument.Instances[slot];
            // claimedSlots already holding the slot means instrument.Timer was set by an earlier
            // timer in this same pass.
            if (instrument != null && instrument.Timer != null && claimedSlots.Contains(slot))
            {
                if (!instrument.Timer.IsIdle)
                {
                    instrument = null;
                }
                else if (timer.IsIdle)
                {
                    if (!(timer.IsLocked && !instrument.Timer.IsLocked))
                        instrument = null;
                }
            }

            if (!claimedSlots.Contains(slot))
                claimedSlots.Add(slot);

            // A timer that loses the contest gets a null Instrument, so UpdateDisplay stops
            // marking any instrument dirty for it.
            timer.Instrument = instrument;
            if (instrument == null)
                continue;

            slotTimers[slot] = timer;
            instrument.Timer = timer;
        }
    }

    /// <summary>
    /// Hands the timers picked this refresh to the free instruments in order. If the picked set
    /// matches last time's, the older list and its order are kept so each instrument goes on
    /// showing the same timer; otherwise the list is replaced. Instruments beyond the number of
    /// picked timers are cleared. Example: two free instruments and one picked timer leave the
    /// second instrument with no timer.
    /// </summary>
    private static void AssignPendingTimers()
    {
        // Compares count and membership only, not order.
        bool unchanged = assignedTimers.Count == pendingTimers.Count;
        if (unchanged)
        {
            foreach (CountdownTimer timer in pendingTimers)
            {
                if (!assignedTimers.Contains(timer))
                    unchanged = false;
            }
        }

        if (!unchanged)
        {
            assignedTimers.Clear();
            assignedTimers.AddRange(pendingTimers);
        }
        // Pending timers are used only within this refresh.
        pendingTimers.Clear();

        int next = 0;
        foreach (TimerInstrument instrument in freeInstruments)
        {
            if (next >= assignedTimers.Count)
            {
                instrument.Timer = null;
                continue;
            }

            CountdownTimer timer = assignedTimers[next++];
            timer.Instrument = instrument;
            instrument.Timer = timer;
        }
    }

    /// <summary>
    /// Adds at most one unassigned timer that picked does not already hold. Timers needing
    /// attention win, lowest RemainingSeconds first. Failing that, the held (blinking) running
    /// timer with the least time is taken. Idle and paused timers are never picked. Only a strictly
    /// smaller value replaces a candidate, so ties keep the timer earlier in AllTimers.
    /// </summary>
    private static void PickNextTimer(List<CountdownTimer> picked)
    {
        CountdownTimer urgent = null;
        CountdownTimer running = null;

        foreach (CountdownTimer timer in AllTimers)
        {
            if (timer.IsAssigned || picked.Contains(timer))
                continue;

            if (timer.IsAttentionRequired)
            {
                if (urgent == null || timer.RemainingSeconds < urgent.RemainingSeconds)
                    urgent = timer;
                continue;
            }

            // Only timers not needing attention reach here; of those, this condition keeps the
            // running timers that are held and blinking.
            if (!timer.IsIdle && !timer.IsPaused)
            {
                if (running == null || timer.RemainingSeconds < running.RemainingSeconds)
                    running = timer;
            }
        }

        if (urgent == null)
            urgent = running;

        if (urgent != null)
            picked.Add(urgent);
    }

    /// <summary>
    /// Clears the expanded-row flag on every timer; the panel expands at most the one selected
    /// afterwards.
    /// </summary>
    public static void ClearSelection()
    {
        foreach (CountdownTimer timer in AllTimers)
            timer.IsSelected = false;
    }

    /// <summary>
    /// Opens the timer panel on the next tick with this timer selected (null selects none); does
    /// nothing while a panel instance exists.
    /// </summary>
    public static void OpenEditor(CountdownTimer timer)
    {
        if (TimerPanel.Instance != null)
            return;
        Platform.Instance.ExecuteOnNextTick(() => new TimerPanel(timer).Show());
    }

    /// <summary>
    /// Each timer adds '~' followed by its fields, so the text starts with '~' and is empty when
    /// there are no timers. App settings are saved only when the text differs from SavedState. On
    /// an exception the partial text is logged and SavedState is emptied, so the next call with any
    /// timers sees a difference and saves again.
    /// </summary>
    public static void SaveTimers()
    {
        try
        {
            saveBuilder.Length = 0;
            foreach (CountdownTimer timer in AllTimers)
            {
                string serialized = timer.Serialize();
                saveBuilder.Append('~');
                saveBuilder.Append(serialized);
            }

            string state = saveBuilder.ToString();
            if (SavedState != state)
            {
                SavedState = state;
                AppState.AppSettings.Save();
            }
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(1577), new object[] { saveBuilder.ToString(), ex });
            SavedState = "";
        }
    }

    /// <summary>
    /// Replaces AllTimers with the timers stored in SavedState. The first piece of the split is the
    /// text before the first '~' and is skipped. Entries that fail to parse come back null and are
    /// dropped, and Index is the position in the new list, so it stays dense. An exception outside
    /// Deserialize is logged, and the timers added before it remain.
    /// </summary>
    public static void LoadTimers()
    {
        AllTimers.Clear();
        try
        {
            if (!string.IsNullOrEmpty(SavedState))
            {
                string[] entries = SavedState.Split(new char[] { '~' });
                for (int i = 1; i < entries.Length; i++)
                {
                    CountdownTimer timer = Deserialize(entries[i]);
                    if (timer != null)
                    {
                        timer.Index = AllTimers.Count;
                        AllTimers.Add(timer);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(1577), new object[] { SavedState, ex });
        }
    }

    /// <summary>
    /// Fields in order: name, total seconds, kind and mode as integers, enabled flag, then slot and
    /// lock only for assigned timers, so entries have five or seven fields. Deserialize splits on
    /// '|', so entries load back only when the separator lookup yields that character; PromptName
    /// replaces the same lookup in names typed by the user.
    /// </summary>
    private string Serialize()
    {
        string separator = StringTable.Lookup(43006);
        if (IsAssigned)
            return string.Concat(new object[] { Name, separator, TotalSeconds, separator, (int)Kind, separator, (int)Mode, separator, IsEnabled.ToString(), separator, Slot, separator, IsLocked.ToString() });

        return string.Concat(new object[] { Name, separator, TotalSeconds, separator, (int)Kind, separator, (int)Mode, separator, IsEnabled.ToString() });
    }

    /// <summary>
    /// Rebuilds one timer from an entry; the constructor leaves it Idle with full time. A
    /// five-field entry leaves Slot 0 (unassigned) and IsLocked false. Any parse error or missing
    /// field is caught and logged and gives null, which LoadTimers skips.
    /// </summary>
    private static CountdownTimer Deserialize(string text)
    {
        try
        {
            string[] parts = text.Split(new char[] { '|' });
            int seconds = int.Parse(parts[1]);
            CountdownTimer timer = new CountdownTimer(parts[0], seconds);
            timer.Kind = (TimerKind)int.Parse(parts[2]);
            timer.Mode = (TimerMode)int.Parse(parts[3]);
            timer.IsEnabled = bool.Parse(parts[4]);
            if (parts.Length > 5)
            {
                timer.Slot = int.Parse(parts[5]);
                timer.IsLocked = bool.Parse(parts[6]);
            }
            return timer;
        }
        catch (Exception ex)
        {
            Log.Error(StringTable.Lookup(1545), new object[] { text, ex });
            return null;
        }
    }

    /// <summary>
    /// Modal dialog that edits a timer's time as hours, minutes and seconds through an on-screen
    /// numeric keypad. For a running or paused timer it edits the remaining time, otherwise the
    /// total. The static Instance holds the most recently constructed dialog.
    /// </summary>
    public class TimerEditDialog : FormBase
    {
        private static TimerEditDialog instance;
        public CountdownTimer Timer;
        /// <summary>
        /// True when the dialog is adding a timer: the OK label differs, Cancel zeroes the total so
        /// AddTimer discards it, and edits don't switch Cancel into revert mode.
        /// </summary>
        private bool isNew;
        private PushButton okButton;
        private PushButton cancelButton;
        private TextField hoursField;
        private TextField minutesField;
        private TextField secondsField;
        /// <summary>
        /// Text of the hours field when loaded or last left. OnKeypadChanged compares against it to
        /// tell a real edit from the loaded value; originalMinutes does the same for minutes.
        /// </summary>
        private string originalHours;
        private string originalMinutes;
        /// <summary>
        /// The field the keypad was editing before the last entry change; lastField is only used
        /// while building to chain NextField.
        /// </summary>
        private TextField currentField;
        private TextField lastField;

        public static TimerEditDialog Instance
        {
            get { return instance; }
            private set { instance = value; }
        }

        public TimerEditDialog(IForm owner, CountdownTimer timer, bool isNew)
            : base(owner, true)
        {
            Timer = timer;
            this.isNew = isNew;
            // The static Instance points at this dialog as soon as it is built.
            Instance = this;
            BuildControls();
        }

        /// <summary>
        /// Lays out the keypad on the left, three labelled fields to its right, and Cancel and OK
        /// below, then fills the fields. The height is the title bar plus the keypad plus one
        /// button row, with gaps of 5, 10 and 10 pixels.
        /// </summary>
        protected void BuildControls()
        {
            int keypadHeight = NumericKeypad.GetKeyWidth(5);
            int height = HeaderHeight + 5 + keypadHeight + 10 + PushButton.DefaultSize + 10;
            // The title prefix differs for running or paused timers, whose remaining time is what
            // gets edited.
            string title = Timer.IsRunning ? StringTable.Lookup(1615) : StringTable.Lookup(1658);

            // Opens over the panel if one exists, otherwise at the panel's remembered anchor
            // point.
            Point location = TimerPanel.AnchorPoint;
            if (TimerPanel.Instance != null)
                location = TimerPanel.Instance.Location;
            AddFormBase(location.X, location.Y, 475, height, title + Timer.Name);

            int margin = 10;
            int x = margin;
            int y = TitleBar.Bottom + 5;
            Keypad = AddControl(NumericKeypad.Create(new Rectangle(x, y, 245, keypadHeight), 5, ColorPalette.Gray));
            Keypad.Changed += new NumericKeypad.ChangedHandler(OnKeypadChanged);
            // The keypad accepts three characters; OnKeypadChanged cuts text further to the
            // current field's own limit.
            Keypad.MaxLength = 3;
            Keypad.Visible = true;
            Keypad.IsEditable = true;
            Keypad.ItemSelected += OnKeypadItemSelected;
            Keypad.ApplyLayout(InputMode.NumericOnlyMode | InputMode.ModeFlags.ShowDoneKey);
            Keypad.EntryChanged += OnEntryChanged;

            // AddTimeField gives each field MaxLength 2 and moves y down 49 pixels. Minutes and
            // seconds are raised to 3 digits, the most ParseField keeps (999), while hours stay at
            // 2.
            hoursField = AddTimeField(StringTable.Lookup(1700), ref y);
            hoursField.MaxLength = 2;
            minutesField = AddTimeField(StringTable.Lookup(1706), ref y);
            minutesField.MaxLength = 3;
            secondsField = AddTimeField(StringTable.Lookup(1714), ref y);
            secondsField.MaxLength = 3;

            // Two equal buttons spanning the width with 10-pixel margins and a 20-pixel gap.
            int buttonWidth = (Width - 40) / 2;
            x = margin;
            y = Keypad.Bottom + 10;
            cancelButton = AddButton(StringTable.Lookup(56644), x, y, buttonWidth, OnCancelClick);
            string okText = isNew ? StringTable.Lookup(1727) : StringTable.Lookup(1722);
            okButton = AddButton(okText, cancelButton.Right + 20, y, buttonWidth, OnOkClick);
            okButton.Highlighted = true;

            // The originals are recorded after loading, so the first edit in a field is compared
            // against the loaded text.
            LoadFields();
            originalHours = hoursField.Text;
            originalMinutes = minutesField.Text;
            FinishLayout();
        }

        /// <summary>
        /// When the keypad moves to another field, the text of the field being left becomes its new
        /// original, so returning to it and typing does not count as a change until the text
        /// differs from that value.
        /// </summary>
        private void OnEntryChanged(NumericKeypad keypad)
        {
            if (currentField != null)
            {
                if (currentField == hoursField)
                    originalHours = hoursField.Text;
                else if (currentField == minutesField)
                    originalMinutes = minutesField.Text;
            }
            currentField = keypad.CurrentEntry;
        }

        /// <summary>
        /// The keypad's done key applies the values and closes, just like OK.
        /// </summary>
        protected override void OnKeypadItemSelected(NumericKeypad keypad)
        {
            base.OnKeypadItemSelected(keypad);
            Accept();
        }

        /// <summary>
        /// Adds one numeric field with its label to the right and advances y. Each new field's
        /// NextField is set to hoursField and the previous field is re-pointed to the new one.
        /// hoursField is still null for the first call; minutes is later re-pointed to seconds, and
        /// seconds keeps hoursField, giving the cycle hours → minutes → seconds → hours.
        /// </summary>
        private TextField AddTimeField(string label, ref int y)
        {
            int fieldHeight = 43;
            Rectangle bounds = new Rectangle(Keypad.Right + 10, y, 90, fieldHeight);
            TextField field = AddControl(new TextField("", bounds, 5, FontScaling.Font13Bold, null, null));
            field.RequiresRedraw = true;
            field.MaxLength = 2;
            field.Decoration = InputMode.NumericOnlyMode | InputMode.ModeFlags.ShowDoneKey;
            field.NextField = hoursField;
            field.AllowSpaces = true;
            field.Prompt = StringTable.Lookup(1722);
            if (lastField != null)
                lastField.NextField = field;
            lastField = field;

            // The label takes the space from 10 pixels right of the field to 10 pixels before the
            // form's edge.
            bounds.X = field.Right + 10;
            bounds.Width = Width - bounds.X - 10;
            AddControl(new LabelLayer(label, bounds, 0, FontScaling.Font13Bold, null, null));
            y = y + (fieldHeight + 6);
            return field;
        }

        /// <summary>
        /// Zero parts stay empty rather than showing 0. Example: a total of 125 seconds leaves
        /// hours empty, minutes "2" and seconds "5", and the keypad starts on minutes.
        /// </summary>
        private void LoadFields()
        {
            int seconds = Timer.IsRunning ? Timer.RemainingSeconds : Timer.TotalSeconds;
            int hours, minutes, secs;
            CountdownTimer.SplitTime(seconds, out hours, out minutes, out secs);

            hoursField.Text = hours > 0 ? hours.ToString() : "";
            minutesField.Text = minutes > 0 ? minutes.ToString() : "";
            secondsField.Text = secs > 0 ? secs.ToString() : "";

            // The keypad starts on hours only when there are hours; otherwise on minutes.
            if (Keypad.CurrentEntry == null)
                Keypad.CurrentEntry = hours > 0 ? hoursField : minutesField;

            Keypad.Text = Keypad.CurrentEntry.Text;
            // Restores the normal Cancel label, which also ends revert mode in OnCancelClick.
            cancelButton.Text = StringTable.Lookup(56644);
        }

        /// <summary>
        /// Copies keypad input into the current field, clearing the lower fields when a higher one
        /// changes and trimming text to the field's limit.
        /// </summary>
        private void OnKeypadChanged()
        {
            // Ignores changes raised before the dialog is ready, such as those caused while
            // building and loading.
            if (!IsReady)
                return;

            if (Keypad.CurrentEntry != null)
            {
                if (Keypad.CurrentEntry.Text != "")
                {
                    // Changing hours clears minutes and seconds, and changing minutes clears
                    // seconds, so a new value does not keep old lower parts. The check reads the
                    // field's text before this change is copied in, so clearing happens once the
                    // field already differs from its original.
                    if (Keypad.CurrentEntry == hoursField && hoursField.Text != originalHours)
                    {
                        minutesField.Text = "";
                        secondsField.Text = "";
                    }
                    else if (Keypad.CurrentEntry == minutesField && minutesField.Text != originalMinutes)
                    {
                        secondsField.Text = "";
                    }
                }

                // Text longer than the field allows is cut in both the field and the keypad.
                // Example: hours allows 2, so keypad text "123" becomes "12".
                if (Keypad.Text.Length > Keypad.CurrentEntry.MaxLength)
                {
                    Keypad.CurrentEntry.Text = Keypad.Text.Substring(0, Keypad.CurrentEntry.MaxLength);
                    Keypad.Text = Keypad.CurrentEntry.Text;
                }
                else
                {
                    Keypad.CurrentEntry.Text = Keypad.Text;
                }
            }

            // For an existing timer any edit turns Cancel into a revert button, with the lookup
            // label that OnCancelClick checks for.
            if (!isNew)
                cancelButton.Text = StringTable.Lookup(1670);

            ContentCanvas.RequestRender(StringTable.Lookup(1676));
        }

        /// <summary>
        /// For an existing timer whose Cancel shows the revert label, the first press reloads the
        /// fields and restores the Cancel label, keeping the dialog open; the next press closes.
        /// Cancelling a new timer zeroes TotalSeconds, which makes AddTimer discard it.
        /// </summary>
        private void OnCancelClick(ControlBase sender, Point point)
        {
            if (!isNew && cancelButton.Text != StringTable.Lookup(56644))
            {
                LoadFields();
                ContentCanvas.RequestRender(StringTable.Lookup(1764));
                return;
            }

            if (isNew)
                Timer.TotalSeconds = 0;
            Close();
        }

        private void OnOkClick(ControlBase sender, Point point)
        {
            Accept();
        }

        /// <summary>
        /// Used by OK and by the keypad's done key; the values are applied before DialogResult is
        /// set and the dialog closes.
        /// </summary>
        private void Accept()
        {
            ApplyValues();
            DialogResult = iDialogResult.OK;
            Close();
        }

        /// <summary>
        /// Each part is clamped to 0–999, then combined. Example: 1 h, 90 min, 15 s gives 3600 +
        /// 5400 + 15 = 9015. A total below 1 changes nothing, so a new custom timer left at 0 is
        /// discarded by AddTimer. Remaining time is always set; the total is set only when the
        /// timer is neither running nor paused, so Reset keeps returning to the old full time.
        /// </summary>
        private void ApplyValues()
        {
            int hours = ParseField(hoursField, 0, 999);
            int minutes = ParseField(minutesField, 0, 999);
            int seconds = ParseField(secondsField, 0, 999);
            int total = hours * 3600 + minutes * 60 + seconds;
            if (total < 1)
                return;

            Timer.RemainingSeconds = total;
            if (!Timer.IsRunning)
                Timer.TotalSeconds = total;
            Timer.UpdateDisplay();
        }

        /// <summary>
        /// The result is seeded with min before TryParse and then clamped into [min, max].
        /// </summary>
        private int ParseField(TextField field, int min, int max)
        {
            int value = min;
            lorriRo.Utilities.TryParse(field.Text, ref value);
            value = MathUtil.Clamp(value, min, max);
            return value;
        }
    }

    /// <summary>
    /// Panel listing every timer as a row with select, name, time, start and reset controls; the
    /// selected row expands into option toggles with help buttons. One panel is tracked through the
    /// static Instance, set when shown and cleared on reset. A 1.2-second form timer plus ShowFor
    /// and HidePanel calls from CountdownTimer keep the time fields current.
    /// </summary>
    public class TimerPanel : FormBase
    {
        private static TimerPanel instance;
        /// <summary>
        /// Last panel location, stored when the panel is deactivated or hidden; new panels and the
        /// edit dialog open there.
        /// </summary>
        internal static Point AnchorPoint;
        private CountdownTimer initialTimer;
        private PushButton addButton;
        private PushButton deleteButton;
        private PushButton closeButton;
        private OutlinedLayer outline;
        private int panelHeight;
        private int panelWidth;
        private int footerHeight;
        /// <summary>
        /// Row and option heights, smaller in compact layout; set by the static constructor and
        /// used by CalculateHeight and AddRow.
        /// </summary>
        private static int rowHeight;
        private static int optionHeight;
        private static AlphaBitmap startImage;
        private static AlphaBitmap pauseImage;
        private static AlphaBitmap resetImage;
        private static AlphaBitmap resetImageDisabled;
        /// <summary>
        /// UpdateTimeFields sets this 1.1 s ahead, and the 1.2 s form timer skips its update until
        /// then.
        /// </summary>
        private Time nextUpdateTime;
        /// <summary>
        /// Blink phase that picks the bold or normal pen for running and expired rows; flipped at
        /// most every 400 ms, and only when UpdateTimeFields runs.
        /// </summary>
        private bool blinkOn;
        private Time nextBlinkTime;
        private static ThemeBrush idleBrush;
        private static ThemedPen idlePen;
        private static ThemeBrush runningBrush;
        private static ThemedPen runningPen;
        private static ThemedPen runningPenBold;
        private static ThemeBrush pausedBrush;
        private static ThemedPen pausedPen;
        private static ThemeBrush blinkingBrush;
        private static ThemedPen blinkingPen;
        private static ThemedPen blinkingPenBold;
        private static ThemeBrush expiredBrush;
        private static ThemedPen expiredPen;
        private static ThemedPen expiredPenBold;
        private static ThemedPen buttonBorderPen;
        private CountdownTimer selectedTimer;
        /// <summary>
        /// Set while OnSlotChanged runs so that a nested call during that time returns at once.
        /// </summary>
        private bool slotMenuOpen;
        /// <summary>
        /// The slot toggle whose menu is open; OnSlotSelected reads its timer and updates its
        /// label.
        /// </summary>
        private ToggleImageButton slotCheckBox;
        /// <summary>
        /// Stops AskToConfigureInstrument from stacking a second prompt while one is open.
        /// </summary>
        private bool promptOpen;
        /// <summary>
        /// Choices offered by the add menu, built by the static constructor.
        /// </summary>
        private static TimerPreset[] presets;

        public static TimerPanel Instance
        {
            get { return instance; }
            private set { instance = value; }
        }

        /// <summary>
        /// Updates one timer's buttons and all time fields on a visible panel, then requests a
        /// redraw; does nothing when no panel exists or it is hidden.
        /// </summary>
        public static void ShowFor(CountdownTimer timer)
        {
            if (Instance == null)
                return;
            if (!Instance.Visible)
                return;

            Instance.RefreshRowsFor(timer);
            Instance.UpdateTimeFields();
            Instance.ContentPanel.RequestRedraw(StringTable.Lookup(1778));
        }

        /// <summary>
        /// Only refreshes the time fields of a visible panel; it does not hide anything.
        /// </summary>
        public static void HidePanel()
        {
            if (Instance != null && Instance.Visible)
                Instance.Refresh();
        }

        /// <summary>
        /// The time field of each row, tagged with its timer; cleared and refilled by PopulateRows.
        /// </summary>
        private List<TextField> timeFields = new List<TextField>();

        public TimerPanel(CountdownTimer timer)
            : base(null, true)
        {
            initialTimer = timer;
            BuildControls();
        }

        /// <summary>
        /// Loads the shared images once; a non-null startImage means all four are loaded. The reset
        /// image is loaded twice, as a normal and a disabled variant.
        /// </summary>
        private void LoadImages()
        {
            if (startImage != null)
                return;

            LoadImage(StringTable.Lookup(1791), false, out startImage);
            LoadImage(StringTable.Lookup(1732), false, out pauseImage);
            LoadImage(StringTable.Lookup(1670), false, out resetImage);
            LoadImage(StringTable.Lookup(1670), true, out resetImageDisabled);
        }

        /// <summary>
        /// The main path is the images folder, the name, an optional disabled suffix and one
        /// extension; the fallback path is the same name with another lookup suffix.
        /// </summary>
        private void LoadImage(string name, bool disabled, out AlphaBitmap image)
        {
            string path = string.Concat(Constants.ImagesDir, name, disabled ? StringTable.Lookup(1738) : "", StringTable.Lookup(45478));
            string fallbackPath = string.Concat(Constants.ImagesDir, name, StringTable.Lookup(1402));
            image = new AlphaBitmap(path, fallbackPath);
        }

        /// <summary>
        /// Starts at 125 for the title and footer, adds 60 for the empty message, or for each timer
        /// a plain row (rowHeight + 9) or an expanded row of five options, six when assigned, plus
        /// 28. Example with normal layout: one assigned selected timer and two others give 125 +
        /// 244 + 59 + 59 = 487.
        /// </summary>
        private int CalculateHeight()
        {
            int height = 125;
            if (CountdownTimer.AllTimers.Count == 0)
            {
                height += 60;
            }
            else
            {
                foreach (CountdownTimer timer in CountdownTimer.AllTimers)
                {
                    if (timer.IsSelected)
                        height += timer.IsAssigned ? 6 * optionHeight + 28 : 5 * optionHeight + 28;
                    else
                        height += rowHeight + 9;
                }
            }

            // Capped at 640 pixels or the screen height, whichever is smaller.
            int maxHeight = Math.Min(640, Constants.Height);
            if (height > maxHeight)
                height = maxHeight;

            // As a side effect, moves the panel up so its bottom stays on screen.
            int overflow = Location.Y + height - Constants.Height;
            if (overflow > 0)
                Location = new Point(Location.X, Location.Y - overflow);

            return height;
        }

        /// <summary>
        /// Builds the panel: selects the requested timer, sizes the form, adds the scrolling
        /// content with one row per timer, then the add, delete and close buttons and a 1.2-second
        /// update timer.
        /// </summary>
        protected void BuildControls()
        {
            LoadImages();
            CountdownTimer.ClearSelection();
            if (initialTimer != null)
                initialTimer.IsSelected = true;
            // The requested timer is only used to pick the selection on first build.
            initialTimer = null;

            // With Location at the origin and the height capped at the screen height, the overflow
            // shift in CalculateHeight cannot apply during this first build.
            Location = new Point(0, 0);
            panelHeight = CalculateHeight();
            panelWidth = 480;
            int buttonHeight = PushButton.DefaultSize + 10;
            AddFormBase(AnchorPoint.X, AnchorPoint.Y, panelWidth, panelHeight, StringTable.Lookup(1758));
            int top = TitleBar.Bottom + 2;
            // Space taken above the content plus the button row and a 10-pixel margin; the content
            // panel gets the rest of the height, both here and in Rebuild.
            footerHeight = top + buttonHeight + 10;

            ContentPanel = new ContentPanel2((IForm)this, 2, top, Width - 4 + 42, Height - footerHeight, true);
            ContentPanel.IsScrollBarVisible = true;
            ContentPanel.DrawBorder = false;
            ContentPanel.BackgroundColor = (iColor)iColors.Gray_Dark;
            // A frame one pixel around the content panel; Rebuild resizes it along with the
            // content.
            outline = AddControl(new OutlinedLayer(new Rectangle(1, top - 1, Width - 2, ContentPanel.Height + 2), null));
            outline.OutlinePen = MapStyleCatalog.BlackPen2;
            PopulateRows();

            top = ContentPanel.Bottom + 5;
            int buttonWidth = (Width - 20) / 3;
            Rectangle bounds = new Rectangle(5, top, buttonWidth, buttonHeight);
            addButton = AddControl(new PushButton(StringTable.Lookup(1748), bounds));
            addButton.Click += OnAddClick;
            // With no timers, Add is highlighted and Delete disabled; otherwise Close is
            // highlighted.
            addButton.Highlighted = CountdownTimer.AllTimers.Count == 0;

            bounds.X = bounds.Right + 5;
            deleteButton = AddControl(new PushButton(StringTable.Lookup(303), bounds));
            deleteButton.Click += OnDeleteClick;
            deleteButton.Enabled = CountdownTimer.AllTimers.Count > 0;

            bounds.X = bounds.Right + 5;
            closeButton = AddControl(new PushButton(StringTable.Lookup(59037), bounds));
            closeButton.Click += OnCloseClick;
            closeButton.Highlighted = !addButton.Highlighted;

            ControlBase.AlignGroup(new ControlBase[] { addButton, deleteButton, closeButton });
            base.FinishLayout();
            // Calls OnUpdateTimer every 1.2 seconds while the panel exists.
            MakeTimer(true, 1200, new EventHandler(OnUpdateTimer));
        }

        /// <summary>
        /// Skips the update when Refresh or ShowFor already ran in the last 1.1 seconds.
        /// </summary>
        private void OnUpdateTimer(object sender, EventArgs e)
        {
            if (Time.ApplicationTime > nextUpdateTime)
                UpdateTimeFields();
        }

        /// <summary>
        /// Redraws only when a time field's text or style actually changed.
        /// </summary>
        public void Refresh()
        {
            if (UpdateTimeFields())
                ContentPanel.RequestRedraw(StringTable.Lookup(316));
        }

        /// <summary>
        /// Updates each row's time text and colours from its timer and returns whether anything
        /// changed.
        /// </summary>
        private bool UpdateTimeFields()
        {
            // The blink phase flips when more than 400 ms have passed since the last flip, so with
            // updates about a second apart it flips on most calls.
            if (Time.ApplicationTime > nextBlinkTime)
            {
                nextBlinkTime = Time.ApplicationTime + Time.FromMilliseconds(400L);
                blinkOn = !blinkOn;
            }
            nextUpdateTime = Time.ApplicationTime + Time.FromMilliseconds(1100L);

            bool changed = false;
            foreach (TextField field in timeFields)
            {
                CountdownTimer timer = field.Tag as CountdownTimer;
                string text = timer.DisplayText;
                // An expired timer's text is rebuilt here so the count-up stays current between
                // ticks.
                if (timer.IsExpired)
                {
                    string elapsed = CountdownTimer.FormatTime(timer.ElapsedSeconds());
                    text = StringTable.Lookup(1881) + elapsed + StringTable.Lookup(36853);
                }
                else if (timer.IsBlinking)
                {
                    // A held timer gets an extra lookup suffix after its time.
                    text += StringTable.Lookup(268);
                }

                if (field.Text != text)
                {
                    changed = true;
                    field.Text = text;
                }

                // Running rows are green, or red-tinted while held; expired rows are red; running,
                // held and expired rows alternate between a normal and a bold pen with the blink
                // phase. Paused and idle rows use fixed styles.
                if (timer.IsCountingDown)
                {
                    if (timer.IsBlinking)
                        changed |= ApplyStyle(field, blinkingBrush, blinkOn ? blinkingPenBold : blinkingPen);
                    else
                        changed |= ApplyStyle(field, runningBrush, blinkOn ? runningPenBold : runningPen);
                }
                else if (timer.IsExpired)
                {
                    changed |= ApplyStyle(field, expiredBrush, blinkOn ? expiredPenBold : expiredPen);
                }
                else if (timer.IsPaused)
                {
                    changed |= ApplyStyle(field, pausedBrush, pausedPen);
                }
                else
                {
                    changed |= ApplyStyle(field, idleBrush, idlePen);
                }
            }
            return changed;
        }

        /// <summary>
        /// Only the pen is compared. Each state and blink phase has its own pen, so a pen change
        /// covers both; the brush is set with it. Returns true when the style changed.
        /// </summary>
        private bool ApplyStyle(TextField field, ThemeBrush brush, ThemedPen pen)
        {
            if (field.NormalPen != pen)
            {
                field.Fill = brush;
                field.NormalPen = pen;
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no timers only a message label is added. Otherwise one row per timer is added, its
        /// buttons are set from the timer state, and the time fields are filled.
        /// </summary>
        private void PopulateRows()
        {
            if (CountdownTimer.AllTimers.Count == 0)
            {
                ContentPanel.AddControl(new LabelLayer(StringTable.Lookup(271), new Rectangle(10, 10, Width - 20, 50), 0, FontScaling.Font13Bold, null, (iColor)iColors.Red_Palest));
                return;
            }

            timeFields.Clear();
            int y = 5;
            foreach (CountdownTimer timer in CountdownTimer.AllTimers)
            {
                AddRow(timer, ref y);
                RefreshRowsFor(timer);
            }
            UpdateTimeFields();
        }

        /// <summary>
        /// Builds one row inside an outlined layer: a 28-pixel select button, a 145-pixel name, a
        /// 130-pixel time, a 90-pixel start/pause button and a 68-pixel reset button, with option
        /// toggles below when selected. y is moved to 4 pixels below the row.
        /// </summary>
        private void AddRow(CountdownTimer timer, ref int y)
        {
            ContentPanel2 panel = ContentPanel;
            int rowTop = y - 2;
            Rectangle bounds = new Rectangle(3, 3, 28, rowHeight);
            // Placeholder bounds; the real bounds are set at the end, once the height of the
            // controls is known.
            OutlinedLayer row = new OutlinedLayer(new Rectangle(0, 0, 10, 10), null);
            // The select button label and highlight show whether this row is expanded.
            string selectText = timer.IsSelected ? StringTable.Lookup(379) : StringTable.Lookup(7306);

            PushButton selectButton = row.AddControl(new PushButton(selectText, bounds));
            selectButton.Font = FontScaling.Font11Regular;
            selectButton.Tag = timer;
            selectButton.Click += OnSelectClick;
            selectButton.Highlighted = timer.IsSelected;

            bounds.X = bounds.Right + 1;
            bounds.Width = 145;
            TextField nameField = row.AddControl(new TextField(timer.Name, bounds, 5, FontScaling.Font13BoldUnderline));
            nameField.MaxTextWidth = 100f;
            nameField.RequiresRedraw = true;
            nameField.Tag = timer;
            nameField.Click += OnNameClick;

            bounds.X = bounds.Right;
            bounds.Width = 130;
            // Registered in timeFields so UpdateTimeFields keeps its text and colours current.
            TextField timeField = row.AddControl(new TextField(timer.DisplayText, bounds, 5, FontScaling.Font14Bold));
            timeField.MaxTextWidth = 999f;
            timeField.RequiresRedraw = true;
            timeField.Tag = timer;
            timeField.Click += OnTimeClick;
            timeFields.Add(timeField);

            bounds.X = bounds.Right + 3;
            bounds.Width = 90;
            // Starts with the start label; UpdateStartButton then sets the label that matches the
            // timer state.
            PushButton startButton = row.AddControl(new PushButton(StringTable.Lookup(381), bounds));
            startButton.Tag = timer;
            startButton.Click += OnStartResetClick;
            startButton.InnerBorder = null;
            startButton.OuterBorder = buttonBorderPen;
            UpdateStartButton(startButton, timer);

            bounds.X = bounds.Right + 3;
            bounds.Width = 68;
            // Keeps this lookup label for good; RefreshRowsFor and OnStartResetClick identify the
            // reset button by it.
            PushButton resetButton = row.AddControl(new PushButton(StringTable.Lookup(1670), bounds));
            resetButton.Tag = timer;
            resetButton.Click += OnStartResetClick;
            resetButton.InnerBorder = null;
            resetButton.OuterBorder = buttonBorderPen;
            UpdateResetButton(resetButton, timer);

            // Height of an unexpanded row: the select button plus a 3-pixel margin.
            int rowHeightUsed = selectButton.Bottom + 3;
            ControlBase.AlignGroup(new ControlBase[] { startButton, resetButton });

            if (timer.IsSelected)
            {
                bounds.Y = bounds.Bottom + 4;
                bounds.Height = optionHeight;
                bounds.X = 40;
                // Leaves room on the right for each option's square help button.
                bounds.Width = 430 - bounds.Height;
                AddOption(row, StringTable.Lookup(1970), ref bounds, timer.Kind == TimerKind.OnTakeoff, new Action<ToggleImageButton>(OnKindChanged), timer, null, StringTable.Lookup(770));
                // Checked when the mode is Restart, the only value above Pause.
                AddOption(row, StringTable.Lookup(323), ref bounds, timer.Mode > TimerMode.Pause, new Action<ToggleImageButton>(OnModeChanged), timer, null, StringTable.Lookup(416));
                AddOption(row, StringTable.Lookup(909), ref bounds, timer.IsEnabled, new Action<ToggleImageButton>(OnEnabledChanged), timer, null, StringTable.Lookup(995));
                string slotText = SlotLabel(timer);
                // The slot toggle shows the slot number and timer name when assigned; its help
                // title is the unassigned label.
                ToggleImageButton lastOption = AddOption(row, slotText, ref bounds, timer.IsAssigned, new Action<ToggleImageButton>(OnSlotChanged), timer, StringTable.Lookup(8), StringTable.Lookup(100));
                // The lock option appears only for assigned timers, which is why CalculateHeight
                // counts one more option for them.
                if (timer.IsAssigned)
                    lastOption = AddOption(row, StringTable.Lookup(696), ref bounds, timer.IsLocked, new Action<ToggleImageButton>(OnLockChanged), timer, null, StringTable.Lookup(655));
                rowHeightUsed = lastOption.Bottom + 8;
            }

            int left = 0;
            // The row spans from x 0 to 4 pixels past the reset button and starts 2 pixels above
            // the y passed in.
            row.Bounds = new Rectangle(left, rowTop, resetButton.Right + 4 - left, rowHeightUsed);
            row.OutlinePen = AppState.IsNightMode ? MapStyleCatalog.GrayPen2 : MapStyleCatalog.BlackPen2;
            row.Fill = AppState.IsNightMode ? ColorPalette.GrayDarker2 : ColorPalette.GrayLighter2;
            panel.AddControl(row);
            y = row.Bottom + 4;
        }

        /// <summary>
        /// Adds a toggle bound to the timer plus a square help button to its right, then moves
        /// bounds down by one option height so the next option stacks below.
        /// </summary>
        private ToggleImageButton AddOption(OutlinedLayer row, string text, ref Rectangle bounds, bool isChecked, Action<ToggleImageButton> onChanged, CountdownTimer timer, string helpTitle, string helpText)
        {
            ToggleImageButton option = row.AddControl(new ToggleImageButton(text, FontScaling.Font11Regular, bounds, StringTable.Lookup(3404)));
            option.IsChecked = isChecked;
            option.StateChanged += onChanged;
            option.Tag = timer;

            int size = bounds.Height - 4;
            Rectangle helpBounds = new Rectangle(bounds.Right + 2, bounds.Top + 2, size, size);
            PushButton helpButton = row.AddControl(new PushButton(StringTable.Lookup(55701), helpBounds));
            string title = helpTitle;
            // Without an explicit help title the option text is used.
            if (helpTitle == null)
                title = text;
            helpButton.HelpTitle = title;
            // The help text travels in the button's Tag for OnHelpClick.
            helpButton.Tag = helpText;
            helpButton.Click += OnHelpClick;

            bounds.Y = bounds.Bottom;
            return option;
        }

        private void OnHelpClick(ControlBase sender, Point point)
        {
            string text = sender.Tag as string;
            iMessageBox.ShowModal(null, text, StringTable.Lookup(3410) + sender.HelpTitle, iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Saves immediately; Advance reads Kind on the next Tick.
        /// </summary>
        private void OnKindChanged(ToggleImageButton option)
        {
            CountdownTimer timer = option.Tag as CountdownTimer;
            timer.Kind = option.IsChecked ? TimerKind.OnTakeoff : TimerKind.Manual;
            CountdownTimer.SaveTimers();
        }

        /// <summary>
        /// Saves, then refreshes the visible panel's time fields.
        /// </summary>
        private void OnModeChanged(ToggleImageButton option)
        {
            CountdownTimer timer = option.Tag as CountdownTimer;
            timer.Mode = option.IsChecked ? TimerMode.Restart : TimerMode.Pause;
            CountdownTimer.SaveTimers();
            HidePanel();
        }

        private void OnNameClick(ControlBase sender, Point point)
        {
            CountdownTimer timer = sender.Tag as CountdownTimer;
            ToggleSelection(timer);
        }

        /// <summary>
        /// Expands or collapses this timer's row and collapses every other row, so at most one row
        /// is expanded, then rebuilds the rows.
        /// </summary>
        private void ToggleSelection(CountdownTimer timer)
        {
            timer.IsSelected = !timer.IsSelected;
            // Called with no sender and no save, so it neither saves nor redraws.
            OnTimerChanged(null, false);
            selectedTimer = timer.IsSelected ? timer : null;

            foreach (CountdownTimer other in CountdownTimer.AllTimers)
            {
                if (other != timer)
                    other.IsSelected = false;
            }
            Rebuild();
        }

        /// <summary>
        /// Renumbers Index to match list positions after a removal.
        /// </summary>
        private void Reindex()
        {
            for (int i = 0; i < CountdownTimer.AllTimers.Count; i++)
                CountdownTimer.AllTimers[i].Index = i;
        }

        private void OnTimeClick(ControlBase sender, Point point)
        {
            CountdownTimer timer = sender.Tag as CountdownTimer;
            OpenDialog(this, timer);
        }

        /// <summary>
        /// A held timer first shows an informational message, then the edit dialog opens anyway.
        /// After the dialog closes the panel refreshes when given, and the timers are saved.
        /// </summary>
        internal static void OpenDialog(TimerPanel panel, CountdownTimer timer)
        {
            if (timer.IsBlinking)
                iMessageBox.ShowModal((IForm)panel, StringTable.Lookup(3418), StringTable.Lookup(3551), iMessageBox.Buttons.OK);

            TimerEditDialog dialog = new TimerEditDialog(panel, timer, false);
            dialog.ShowDialog();
            if (panel != null)
                panel.Refresh();
            CountdownTimer.SaveTimers();
        }

        /// <summary>
        /// Yields push buttons tagged with this timer among the content panel's controls and their
        /// direct children; the row buttons sit one level down inside each row layer. Help buttons
        /// carry a string Tag and are never returned.
        /// </summary>
        private IEnumerable<PushButton> ButtonsFor(CountdownTimer timer)
        {
            foreach (ControlBase control in ContentPanel.Controls)
            {
                if (control.Tag == (object)timer)
                {
                    PushButton button = control as PushButton;
                    if (button != null)
                        yield return button;
                }

                if (control.Children != null)
                {
                    foreach (ControlBase child in control.Children)
                    {
                        if (child.Tag != (object)timer)
                            continue;
                        PushButton childButton = child as PushButton;
                        if (childButton != null)
                            yield return childButton;
                    }
                }
            }
        }

        private void SetButtonState(PushButton button, bool enabled, bool highlighted, AlphaBitmap enabledImage, AlphaBitmap disabledImage)
        {
            button.Enabled = enabled;
            button.Highlighted = highlighted;
            button.Image = enabled ? enabledImage : disabledImage;
        }

        /// <summary>
        /// Sets the label, highlight and image from the timer state: idle shows the start label,
        /// counting down shows the pause label and image, paused shows the resume label (or the
        /// restart label when no time is left), and expired shows the restart label. The button
        /// stays enabled in every state.
        /// </summary>
        private void UpdateStartButton(PushButton button, CountdownTimer timer)
        {
            bool enabled = true;
            bool highlighted = false;
            bool showStart = true;

            if (timer.IsIdle)
            {
                button.Text = StringTable.Lookup(381);
                highlighted = true;
            }
            else if (timer.IsCountingDown)
            {
                showStart = false;
                button.Text = StringTable.Lookup(3120);
            }
            else if (timer.IsPaused)
            {
                highlighted = true;
                if (timer.IsExpired || timer.RemainingSeconds <= 0)
                    button.Text = StringTable.Lookup(3125);
                else
                    button.Text = StringTable.Lookup(3133);
            }
            else
            {
                highlighted = true;
                button.Text = StringTable.Lookup(3125);
            }

            if (showStart)
                SetButtonState(button, enabled, highlighted, startImage, startImage);
            else
                SetButtonState(button, enabled, highlighted, pauseImage, pauseImage);
        }

        /// <summary>
        /// Reset is enabled only when the timer is not idle; the disabled image is shown otherwise.
        /// </summary>
        private void UpdateResetButton(PushButton button, CountdownTimer timer)
        {
            SetButtonState(button, !timer.IsIdle, false, resetImage, resetImageDisabled);
        }

        /// <summary>
        /// Finds this timer's buttons and updates them. The reset button is recognised by its fixed
        /// label, and the start button by any of the labels it can carry.
        /// </summary>
        public void RefreshRowsFor(CountdownTimer timer)
        {
            foreach (PushButton button in ButtonsFor(timer))
            {
                if (button.Text == StringTable.Lookup(1670))
                {
                    UpdateResetButton(button, timer);
                    continue;
                }

                if (button.Text == StringTable.Lookup(381)
                    || button.Text == StringTable.Lookup(3120)
                    || button.Text == StringTable.Lookup(3133)
                    || button.Text == StringTable.Lookup(7912)
                    || button.Text == StringTable.Lookup(3125))
                {
                    UpdateStartButton(button, timer);
                }
            }
        }

        /// <summary>
        /// Acts on the button's current label, which mirrors the timer state: start or resume
        /// starts the timer (resets an expired one), restart clears the alert and restarts, pause
        /// pauses, and the reset label clears the alert and resets. Afterwards the row, the time
        /// fields and the instruments are refreshed.
        /// </summary>
        private void OnStartResetClick(ControlBase sender, Point point)
        {
            CountdownTimer timer = sender.Tag as CountdownTimer;
            string text = sender.Text;

            if (text == StringTable.Lookup(381) || text == StringTable.Lookup(3133))
            {
                // The label switches before the state changes; RefreshRowsFor below then sets it
                // from the real state.
                sender.Text = StringTable.Lookup(3120);
                if (timer.IsExpired)
                    timer.Reset();
                else
                    timer.Start();
            }
            else if (text == StringTable.Lookup(3125))
            {
                sender.Text = StringTable.Lookup(3120);
                if (timer.Alert.IsActive)
                    timer.Alert.OnStale();
                timer.Restart();
            }
            else if (text == StringTable.Lookup(3120))
            {
                sender.Text = StringTable.Lookup(3133);
                timer.Pause();
            }
            else if (text == StringTable.Lookup(1670))
            {
                if (timer.Alert.IsActive)
                    timer.Alert.OnStale();
                timer.Reset();
                RefreshRowsFor(timer);
            }
            else
            {
                Log.Error(StringTable.Lookup(3076), new object[] { sender.Text });
            }

            RefreshRowsFor(timer);
            UpdateTimeFields();
            // Assignment is redone and instruments are marked dirty so they show the new state.
            TimerInstrument.ReleaseInstruments();
            ContentPanel.RequestRedraw(StringTable.Lookup(3139));
        }

        private void OnSelectClick(ControlBase sender, Point point)
        {
            CountdownTimer timer = sender.Tag as CountdownTimer;
            ToggleSelection(timer);
        }

        /// <summary>
        /// Saves; the slot contest uses the lock on the next RefreshSlots.
        /// </summary>
        private void OnLockChanged(ToggleImageButton option)
        {
            (option.Tag as CountdownTimer).IsLocked = option.IsChecked;
            OnTimerChanged(null, true);
        }

        /// <summary>
        /// Checking the slot toggle opens a menu of instrument slots instead of assigning right
        /// away: the box is unchecked again, and OnSlotSelected assigns the slot once a choice is
        /// made. Unchecking sets Slot to 0, which counts as unassigned, then saves and rebuilds.
        /// </summary>
        private void OnSlotChanged(ToggleImageButton option)
        {
            if (slotMenuOpen)
                return;

            slotMenuOpen = true;
            try
            {
                CountdownTimer timer = option.Tag as CountdownTimer;
                if (option.IsChecked)
                {
                    option.IsChecked = false;
                    PopupMenu menu = new PopupMenu(StringTable.Lookup(3256), Coordinate.Null, Platform.Instance.AbsMousePosition, (IForm)this);
                    // Only these four instrument types are offered, each becoming a slot index of
                    // type − 39.
                    AddSlotItem(menu, InstrumentType.Timer2);
                    AddSlotItem(menu, InstrumentType.Timer3);
                    AddSlotItem(menu, InstrumentType.Timer4);
                    AddSlotItem(menu, InstrumentType.Timer5);
                    slotCheckBox = option;
                    menu.Show();
                    return;
                }

                timer.Slot = 0;
                OnTimerChanged(null, true);
                Rebuild();
            }
            finally
            {
                // Cleared even when Show throws, so later changes are not blocked.
                slotMenuOpen = false;
            }
        }

        private void AddSlotItem(PopupMenu menu, InstrumentType type)
        {
            menu.AddItem<InstrumentType>(InstrumentInfo.GetNiceName(type), StringTable.Lookup(3227), type, new Action<Coordinate, Point, InstrumentType>(OnSlotSelected));
        }

        /// <summary>
        /// Converts the chosen instrument type to a slot index, updates the toggle label, saves,
        /// rebuilds, and offers to set up an instrument for that slot.
        /// </summary>
        private void OnSlotSelected(Coordinate coordinate, Point point, InstrumentType type)
        {
            CountdownTimer timer = slotCheckBox.Tag as CountdownTimer;
            int slot = (int)type - FirstTimerInstrument;
            timer.Slot = slot;
            slotCheckBox.Text = SlotLabel(timer);
            OnTimerChanged(null, true);
            Rebuild();
            PromptInstrumentSetup(timer);
        }

        /// <summary>
        /// Shows the slot number counted from 1 together with the timer name; e.g. Slot 2 is shown
        /// as 3. Unassigned timers get the plain lookup label.
        /// </summary>
        private string SlotLabel(CountdownTimer timer)
        {
            int number = 1 + timer.Slot;
            if (timer.IsAssigned)
                return string.Concat(new object[] { StringTable.Lookup(3297), number, StringTable.Lookup(48355), timer.Name, StringTable.Lookup(36853) });
            return StringTable.Lookup(8);
        }

        private void OnEnabledChanged(ToggleImageButton option)
        {
            (option.Tag as CountdownTimer).IsEnabled = option.IsChecked;
            // Saves; Advance reads IsEnabled for the ground hold and for resuming on takeoff.
            OnTimerChanged(null, true);
        }

        /// <summary>
        /// Saves when asked; redraws only when a sender is given.
        /// </summary>
        private void OnTimerChanged(ControlBase sender, bool save)
        {
            if (save)
                CountdownTimer.SaveTimers();
            if (sender != null)
                ContentPanel.RequestRedraw(StringTable.Lookup(3314));
        }

        /// <summary>
        /// Clears and refills the rows. When the needed height changes, the form, content panel,
        /// scroll bar and outline are resized and the three buttons moved to 5 pixels below the
        /// content. A resize also requests a full render rather than only a content redraw.
        /// </summary>
        private void Rebuild()
        {
            int oldHeight = Height;
            ContentPanel.ClearControls();
            Height = CalculateHeight();
            bool resized = Height != oldHeight;
            if (resized)
            {
                SetFormBounds(Location.X, Location.Y, Width, Height);
                ContentPanel.Height = Height - footerHeight;
                ContentPanel.ScrollBar.Height = ContentPanel.Height;
                outline.Height = ContentPanel.Height + 2;
                int buttonTop = ContentPanel.Top + ContentPanel.Height + 5;
                addButton.Bounds = new Rectangle(addButton.Position.X, buttonTop, addButton.ActualWidth, addButton.Height);
                deleteButton.Bounds = new Rectangle(deleteButton.Position.X, buttonTop, deleteButton.ActualWidth, deleteButton.Height);
                closeButton.Bounds = new Rectangle(closeButton.Position.X, buttonTop, closeButton.ActualWidth, closeButton.Height);
            }

            PopulateRows();
            ContentPanel.RequestRedraw(StringTable.Lookup(3264));
            if (resized)
                ContentCanvas.RequestRender(StringTable.Lookup(3264));
        }

        /// <summary>
        /// The click point is relative to the form, so the form location is added before the menu
        /// opens; the menu lists every timer by name.
        /// </summary>
        private void OnDeleteClick(ControlBase sender, Point point)
        {
            point.X = point.X + Location.X;
            point.Y = point.Y + Location.Y;
            PopupMenu menu = new PopupMenu(StringTable.Lookup(3281), Coordinate.Null, point, (IForm)this);
            foreach (CountdownTimer timer in CountdownTimer.AllTimers)
                menu.AddItem<CountdownTimer>(timer.Name, StringTable.Lookup(3227), timer, new Action<Coordinate, Point, CountdownTimer>(OnDeleteSelected));
            menu.Show();
        }

        /// <summary>
        /// Removes the timer only after a Yes answer, then renumbers, saves, updates the delete
        /// button and rebuilds the rows.
        /// </summary>
        private void OnDeleteSelected(Coordinate coordinate, Point point, CountdownTimer timer)
        {
            iDialogResult result = iMessageBox.ShowModal((IForm)this, StringTable.Lookup(3880) + timer.Name + StringTable.Lookup(3846), StringTable.Lookup(3849), iMessageBox.Buttons.YesNo);
            if (result != iDialogResult.Yes)
                return;

            CountdownTimer.AllTimers.Remove(timer);
            Reindex();
            CountdownTimer.SaveTimers();
            deleteButton.Enabled = CountdownTimer.AllTimers.Count > 0;
            Rebuild();
        }

        /// <summary>
        /// At most 12 timers; beyond that a message is shown instead of the menu.
        /// </summary>
        private void OnAddClick(ControlBase sender, Point point)
        {
            if (CountdownTimer.AllTimers.Count >= 12)
            {
                iMessageBox.ShowModal((IForm)this, StringTable.Lookup(3863), StringTable.Lookup(4064), iMessageBox.Buttons.OK);
                return;
            }
            ShowPresetMenu(point);
        }

        /// <summary>
        /// Lists the presets and a final custom entry, which is highlighted.
        /// </summary>
        private void ShowPresetMenu(Point point)
        {
            PopupMenu menu = new PopupMenu(StringTable.Lookup(4095), Coordinate.Null, point, (IForm)this);
            foreach (TimerPreset preset in presets)
                menu.AddItem<TimerPreset>(preset.Name, StringTable.Lookup(3227), preset, new Action<Coordinate, Point, TimerPreset>(OnPresetSelected));
            menu.AddItem(StringTable.Lookup(4051), null, new PopupMenu.MenuItemSelectedDelegate(OnCustomSelected));
            menu.HighlightLastItem();
            menu.Show();
        }

        private void OnPresetSelected(Coordinate coordinate, Point point, TimerPreset preset)
        {
            CountdownTimer timer = preset.CreateTimer();
            AddTimer(timer);
        }

        /// <summary>
        /// Runs AddCustomTimer on the next tick rather than inside the menu callback.
        /// </summary>
        private void OnCustomSelected(Coordinate coordinate, Point point, object item)
        {
            Platform.Instance.ExecuteOnNextTick(new Action(AddCustomTimer));
        }

        /// <summary>
        /// Offers instrument setup one second later, unless an instrument is already registered for
        /// the timer's slot.
        /// </summary>
        private void PromptInstrumentSetup(CountdownTimer timer)
        {
            if (TimerInstrument.IsSlotInUse(timer.Slot))
                return;
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () => AskToConfigureInstrument(timer));
        }

        /// <summary>
        /// Asks twice: first whether to set up an instrument, then confirms opening the settings.
        /// On two yes answers the panel closes, and on the next tick the instrument settings open
        /// for the timer's instrument type with a callback that reopens this panel when the editor
        /// resets.
        /// </summary>
        private void AskToConfigureInstrument(CountdownTimer timer)
        {
            if (promptOpen)
                return;

            promptOpen = true;
            try
            {
                iMessageBox.HighlightButtonIndex = 2;
                string question = timer.IsUnassigned ? StringTable.Lookup(2337) : StringTable.Lookup(3763);
                if (iMessageBox.ShowModal(null, string.Concat(question, StringTable.Lookup(2388)), StringTable.Lookup(2159), iMessageBox.Buttons.YesNo, StringTable.Lookup(2117), StringTable.Lookup(2132)) != iDialogResult.Yes)
                    return;

                iMessageBox.HighlightButtonIndex = 2;
                if (iMessageBox.ShowModal(null, StringTable.Lookup(2135), StringTable.Lookup(2941), iMessageBox.Buttons.OKCancel, StringTable.Lookup(2980), StringTable.Lookup(56644)) != iDialogResult.OK)
                    return;

                Close();
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    InstrumentEditorForm.ResetRequested = () => ReopenEditor(timer);
                    AppServices.AppSettings.OpenInstrumentSettings(new InstrumentType?(timer.InstrumentKind));
                });
            }
            finally
            {
                promptOpen = false;
            }
        }

        private static void ReopenEditor(CountdownTimer timer)
        {
            CountdownTimer.OpenEditor(timer);
        }

        /// <summary>
        /// Runs the edit dialog for a new timer. A total below one second (cancelled, or a custom
        /// timer left at zero) discards it. Otherwise the timer becomes the only expanded row, is
        /// appended, saved and scrolled into view at the bottom, and instrument setup is offered.
        /// </summary>
        private void AddTimer(CountdownTimer timer)
        {
            TimerEditDialog dialog = new TimerEditDialog(this, timer, true);
            dialog.ShowDialog();
            if (timer.TotalSeconds < 1)
                return;

            CountdownTimer.ClearSelection();
            timer.IsSelected = true;
            CountdownTimer.AllTimers.Add(timer);
            deleteButton.Enabled = CountdownTimer.AllTimers.Count > 0;
            Rebuild();
            CountdownTimer.SaveTimers();
            ContentPanel.ScrollBar.Offset = ContentPanel.ScrollBar.MaxOffset;
            ContentPanel.InertiaEnabled = false;
            PromptInstrumentSetup(timer);
        }

        /// <summary>
        /// Asks for a name with the given default and replaces two lookup strings in the answer,
        /// including the one Serialize uses as its field separator. An empty answer returns the
        /// name passed in, so AddCustomTimer adds nothing when the user enters none.
        /// </summary>
        private string PromptName(string name)
        {
            string input = ValidatedInputDialog.ShowInputDialogWithLimit(this, StringTable.Lookup(3627), null, name, 2, false, 12);
            string cleaned = input.Replace(StringTable.Lookup(43006), StringTable.Lookup(3644)).Replace(StringTable.Lookup(53466), StringTable.Lookup(54255));
            if (string.IsNullOrEmpty(cleaned))
                return name;
            return cleaned;
        }

        private void OnCloseClick(ControlBase sender, Point point)
        {
            Close();
        }

        protected override void OnDeactivate()
        {
            // Remembers where the panel was so the next panel and the edit dialog open there.
            AnchorPoint = Location;
            base.OnDeactivate();
        }

        protected override bool OnBeginShow()
        {
            // The panel becomes the static Instance only when it starts showing.
            Instance = this;
            base.OnBeginShow();
            return true;
        }

        protected override void OnHiding()
        {
            AnchorPoint = Location;
            base.OnHiding();
        }

        protected override void ResetAndNotify()
        {
            // Clears Instance only if it still points at this panel, so an older panel's reset
            // doesn't unregister a newer one.
            if (Instance == this)
                Instance = null;
            base.ResetAndNotify();
        }

        /// <summary>
        /// Sets row and option heights for the layout, creates the brushes and pens for each row
        /// state (running and expired states also get a bold pen for the blink), and builds the
        /// presets.
        /// </summary>
        static TimerPanel()
        {
            rowHeight = Constants.IsCompactLayout ? 45 : 50;
            optionHeight = Constants.IsCompactLayout ? 32 : 36;

            idleBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Lightest, iColors.Gray_Darkest));
            idlePen = new ThemedPen(new iColor(iColors.Black, iColors.Gray), 1f);
            runningBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Green_Lighter2, iColors.Green_Dark));
            runningPen = new ThemedPen(new iColor(iColors.Green_Brighter0, iColors.Green), 3f);
            runningPenBold = new ThemedPen(new iColor(iColors.Green_Brighter0, iColors.Green), 5f);
            pausedBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_Pale, iColors.YellowBrown));
            pausedPen = new ThemedPen(new iColor(iColors.Brown_Dark, iColors.Yellow_Dark), 3f);
            blinkingBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(System.Drawing.Color.FromArgb(200, 180, 160), System.Drawing.Color.FromArgb(92, 80, 70)));
            blinkingPen = new ThemedPen(new iColor(iColors.Red_Dim, iColors.Red_Darker), 3f);
            blinkingPenBold = new ThemedPen(new iColor(iColors.Red_Dim, iColors.Red_Darker), 5f);
            expiredBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Red_Paler, iColors.Red_Darker));
            expiredPen = new ThemedPen(new iColor(iColors.Red, iColors.Red_Dark), 3f);
            expiredPenBold = new ThemedPen(new iColor(iColors.Red, iColors.Red_Dark), 5f);
            buttonBorderPen = new ThemedPen(new iColor(iColors.Black, iColors.Gray_Light), 1f);

            // Durations are given in minutes and converted by TimerPreset, e.g. 180 becomes 10800
            // seconds.
            presets = new TimerPreset[]
            {
                new TimerPreset("End of Flight", 20, true, true, true),
                new TimerPreset("End of Holding", 180, true, false, true),
                new TimerPreset("Approach", 30, false, false, true),
                new TimerPreset("EnRoute Climb", 2, false, false, false),
                new TimerPreset("Arrival Descent", 2, false, false, false),
                new TimerPreset("Countdown", 15, false, false, false)
            };
        }

        /// <summary>
        /// Prompts for a name and adds a zero-length timer that the edit dialog must give a time;
        /// an empty name adds nothing. Exceptions are logged through the limited logger.
        /// </summary>
        private void AddCustomTimer()
        {
            try
            {
                string name = PromptName("");
                if (!string.IsNullOrEmpty(name))
                {
                    CountdownTimer timer = new CountdownTimer(name, 0);
                    AddTimer(timer);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited(StringTable.Lookup(3709), new object[] { ex });
            }
        }

        /// <summary>
        /// A named template for the add menu; its flags map to kind, mode and the enabled flag.
        /// </summary>
        public class TimerPreset
        {
            public string Name;
            public int Seconds;
            public bool StartOnTakeoff;
            public bool RestartOnAcknowledge;
            public bool AutoEnabled;

            public TimerPreset(string name, int minutes, bool startOnTakeoff, bool restartOnAcknowledge, bool autoEnabled)
            {
                Name = name;
                // Stored in seconds: the argument is minutes × 60.
                Seconds = minutes * 60;
                StartOnTakeoff = startOnTakeoff;
                RestartOnAcknowledge = restartOnAcknowledge;
                AutoEnabled = autoEnabled;
            }

            /// <summary>
            /// Creates an idle timer at full time with the preset's settings; it is not added to
            /// AllTimers here.
            /// </summary>
            public CountdownTimer CreateTimer()
            {
                CountdownTimer timer = new CountdownTimer(Name, Seconds);
                timer.Kind = StartOnTakeoff ? TimerKind.OnTakeoff : TimerKind.Manual;
                timer.Mode = RestartOnAcknowledge ? TimerMode.Restart : TimerMode.Pause;
                timer.IsEnabled = AutoEnabled;
                return timer;
            }
        }
    }

    /// <summary>
    /// The alert raised by one timer. It informs while the timer is expired, then after
    /// acknowledgement stays for a short snooze before being marked stale; Restart-mode timers that
    /// are still expired at that point are restarted.
    /// </summary>
    public class TimerAlert : Alert
    {
        public CountdownTimer Timer;
        /// <summary>
        /// Raised by Acknowledge when the timer expires and dropped once the timer is no longer
        /// expired; lastTriggered remembers the value seen at the previous severity check so edges
        /// can be detected.
        /// </summary>
        private bool triggered;
        private bool lastTriggered;

        public override WarningMode GetVisualResponse
        {
            get { return WarningMode.PopUp; }
        }

        /// <summary>
        /// Time after which an active alert is retired; zero means no snooze is running.
        /// </summary>
        private Time snoozeUntil = Time.Zero;

        public TimerAlert(CountdownTimer timer)
            : base(null, AlertType.Timer)
        {
            Timer = timer;
        }

        public override string ToString()
        {
            return StringTable.Lookup(2988) + Timer.Name + StringTable.Lookup(36248);
        }

        /// <summary>
        /// Called by CountdownTimer.Expire; it only raises the triggered flag for the next severity
        /// check.
        /// </summary>
        public void Acknowledge()
        {
            triggered = true;
        }

        public override bool CanBeInhibited
        {
            get { return false; }
        }

        /// <summary>
        /// Called by UpdateSeverity through the updater. A rising trigger edge clears the snooze
        /// and informs. A falling edge pulls the snooze back to 10 seconds before the timer's
        /// remaining time. While triggered, the flag follows IsExpired. An active alert informs
        /// until a set snooze passes; then it is marked stale, a Restart-mode timer that is still
        /// expired is restarted, and Ignore is returned.
        /// </summary>
        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            bool triggerChanged = triggered != lastTriggered;
            if (triggerChanged)
            {
                lastTriggered = triggered;
                if (triggered)
                {
                    snoozeUntil = Time.Zero;
                    return AlertSeverity.Inform;
                }

                // Example: 1200 seconds remaining gives now + 1190 s, so a 5-second snooze is
                // kept; with 12 seconds left the limit is now + 2 s, which shortens the snooze.
                Time warnTime = Time.ApplicationTime + Time.FromSeconds(Timer.RemainingSeconds - 10);
                if (snoozeUntil > warnTime)
                    snoozeUntil = warnTime;
            }

            if (triggered)
            {
                // The flag drops on the first check after the timer leaves Expired, and the
                // falling edge is handled on the check after that.
                triggered = Timer.IsExpired;
                if (triggerChanged)
                    return AlertSeverity.Inform;
            }

            if (!IsActive)
                return AlertSeverity.Ignore;

            // Without a snooze, an active alert keeps informing.
            if (snoozeUntil.Milliseconds == 0L)
                return AlertSeverity.Inform;
            if (!(Time.ApplicationTime > snoozeUntil))
                return AlertSeverity.Inform;

            snoozeUntil = Time.Zero;
            OnStale();
            if (Timer.Mode == TimerMode.Restart && Timer.IsExpired)
                Timer.Restart();
            return AlertSeverity.Ignore;
        }

        /// <summary>
        /// On acknowledgement the alert snoozes for 5 seconds and the timer handles the
        /// acknowledgement (silence, then restart or pause).
        /// </summary>
        protected override void OnAcknowledgedChanged()
        {
            if (IsAcknowledged)
            {
                snoozeUntil = Time.ApplicationTime + Time.FromSeconds(5);
                Timer.Acknowledge();
            }
            base.OnAcknowledgedChanged();
        }

        /// <summary>
        /// The header shows the timer name and the time since expiry.
        /// </summary>
        public override string GetHeaderText()
        {
            string elapsed = CountdownTimer.FormatTime(Timer.ElapsedSeconds());
            return StringTable.Lookup(43839) + Timer.Name + StringTable.Lookup(3000) + elapsed + StringTable.Lookup(36853);
        }

        /// <summary>
        /// Lists the name, total time, kind, mode, the enabled flag when set, and the instrument
        /// type when the timer is assigned and attached. The shared static builder is cleared on
        /// each call, and the returned string is a separate copy.
        /// </summary>
        protected override string _GetDetailedText()
        {
            if (Timer == null)
                return StringTable.Lookup(2951);

            detailBuilder.Length = 0;
            detailBuilder.AppendLine(StringTable.Lookup(43839) + Timer.Name + StringTable.Lookup(3056));
            detailBuilder.AppendLine();
            detailBuilder.AppendLine(StringTable.Lookup(3041) + CountdownTimer.FormatTime(Timer.TotalSeconds));

            if (Timer.Kind == TimerKind.Manual)
                detailBuilder.AppendLine(StringTable.Lookup(3011));
            else
                detailBuilder.AppendLine(StringTable.Lookup(3032));

            TimerMode mode = Timer.Mode;
            if (mode != TimerMode.Pause)
            {
                if (mode == TimerMode.Restart)
                    detailBuilder.AppendLine(StringTable.Lookup(2580));
            }
            else
            {
                detailBuilder.AppendLine(StringTable.Lookup(2622));
            }

            if (Timer.IsEnabled)
                detailBuilder.AppendLine(StringTable.Lookup(2675));

            if (Timer.IsAssigned && Timer.Instrument != null)
                detailBuilder.AppendLine(StringTable.Lookup(2638) + InstrumentInfo.GetNiceName(Timer.Instrument.Info.Type));

            return detailBuilder.ToString();
        }

        private static StringBuilder detailBuilder = new StringBuilder(1000);

        /// <summary>
        /// Feeds timer alerts into the alert list by polling each timer's own alert; the item-based
        /// hooks of the base class throw if they are reached.
        /// </summary>
        public class TimerAlertUpdater : AlertUpdater
        {
            public static TimerAlertUpdater Instance;

            public TimerAlertUpdater()
                : base(AlertType.Timer, false)
            {
                Instance = this;
            }

            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                throw new Exception(string.Format(StringTable.Lookup(2728), activeAlertItem, context));
            }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception(string.Format(StringTable.Lookup(2799), (object)baseAlert, (object)alertItem));
            }

            /// <summary>
            /// Updates each timer's alert severity. A change to Ignore or below removes it from
            /// ActiveAlerts; a change to anything higher adds it once. Alerts above Ignore get
            /// OnActive on every pass.
            /// </summary>
            protected override void UpdateActiveAlerts()
            {
                foreach (CountdownTimer timer in AllTimers)
                {
                    TimerAlert alert = timer.Alert;
                    AlertSeverity before = alert.Severity;
                    alert.UpdateSeverity();
                    bool changed = before != alert.Severity;

                    if (alert.Severity <= AlertSeverity.Ignore)
                    {
                        if (changed && ActiveAlerts.Count > 0)
                            ActiveAlerts.Remove(alert);
                        continue;
                    }

                    if (changed && !ActiveAlerts.Contains(alert))
                        ActiveAlerts.Add(alert);
                    alert.OnActive(Time.Zero);
                }
            }
        }
    }

    /// <summary>
    /// Instrument that shows one timer. Each instance registers itself in Instances at its slot
    /// index (type − 39), which RefreshSlots reads to pair instruments with timers; the instance
    /// then shows the timer's text, flickers near zero, and offers a menu to start, pause, reset or
    /// pick a timer.
    /// </summary>
    public class TimerInstrument : InstrumentControl
    {
        private InstrumentType instrumentType;
        public CountdownTimer Timer;
        private Point lastClickPoint;

        /// <summary>
        /// Empties the registry; instruments put themselves back through Register, which IsRelevant
        /// also calls.
        /// </summary>
        public static void ClearInstrumentSlots()
        {
            for (int i = 0; i < SlotCount; i++)
                Instances[i] = null;
        }

        /// <summary>
        /// For each registered instrument, slot assignment runs again and the instrument is marked
        /// dirty, so assignment runs once per registered instrument.
        /// </summary>
        public static void ReleaseInstruments()
        {
            TimerInstrument[] instruments = Instances;
            for (int i = 0; i < instruments.Length; i++)
            {
                TimerInstrument instrument = instruments[i];
                if (instrument != null)
                {
                    CountdownTimer.RefreshSlots();
                    instrument.IsDirty = true;
                }
            }
        }

        public bool IsVisible = true;

        public TimerInstrument(InstrumentType type)
        {
            instrumentType = type;
            Register();
        }

        /// <summary>
        /// Puts this instance in the registry at its slot index, replacing any other instance
        /// registered there.
        /// </summary>
        private void Register()
        {
            if (Instances[SlotIndex] != this)
                Instances[SlotIndex] = this;
        }

        public override void InitializeControl()
        {
            ShowOptions = new Action<Point>(ShowOptionsMenu);
            base.InitializeControl();
        }

        /// <summary>
        /// Offers "none", every timer with a radio mark on the current one, and an edit entry; the
        /// current choice is highlighted.
        /// </summary>
        private void ShowOptionsMenu(Point point)
        {
            PopupMenu menu = new PopupMenu(StringTable.Lookup(13619), Coordinate.Null, point, null);
            menu.AddItem<CountdownTimer>(StringTable.Lookup(13577), menu.RadioImage(Timer == null), null, new Action<Coordinate, Point, CountdownTimer>(OnTimerSelected));
            if (Timer == null)
                menu.HighlightLastItem();

            foreach (CountdownTimer timer in AllTimers)
            {
                bool isCurrent = timer == Timer;
                menu.AddItem<CountdownTimer>(StringTable.Lookup(13667) + timer.Name + StringTable.Lookup(43839), menu.RadioImage(isCurrent), timer, new Action<Coordinate, Point, CountdownTimer>(OnTimerSelected));
                if (isCurrent)
                    menu.HighlightLastItem();
            }

            menu.AddItem(StringTable.Lookup(13677), StringTable.Lookup(3227), new PopupMenu.MenuItemSelectedDelegate(OnEditSelected));
            menu.Show();
        }

        /// <summary>
        /// The instrument at type 39 (slot 0) refuses a specific timer and only accepts none. A
        /// previously shown timer is detached and set to slot −1, which counts as unassigned. A new
        /// timer takes this instrument's slot; nothing is saved here, and the next RefreshSlots
        /// applies the change.
        /// </summary>
        private void OnTimerSelected(Coordinate coordinate, Point point, CountdownTimer timer)
        {
            if ((int)instrumentType == FirstTimerInstrument && timer != null)
            {
                iMessageBox.ShowModal(null, StringTable.Lookup(13633), StringTable.Lookup(13398), iMessageBox.Buttons.OK);
                return;
            }

            if (Timer != null)
            {
                Timer.Instrument = null;
                Timer.Slot = -1;
            }

            Timer = timer;
            if (Timer == null)
                return;

            timer.Instrument = this;
            int slot = (int)instrumentType - FirstTimerInstrument;
            timer.Slot = slot;
        }

        /// <summary>
        /// 0 for type 39 and up to 4; used as the index into Instances.
        /// </summary>
        private int SlotIndex
        {
            get { return (int)instrumentType - FirstTimerInstrument; }
        }

        /// <summary>
        /// With no timer a placeholder is shown. A held timer's subtext wins over the paused
        /// subtext.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            text = Timer != null ? Timer.DisplayText : StringTable.Lookup(55245);
            if (Timer == null)
                return;

            if (Timer.IsBlinking)
            {
                subText = StringTable.Lookup(13490);
                return;
            }

            if (Timer.IsPaused)
                subText = StringTable.Lookup(13492);
        }

        /// <summary>
        /// Flickers for running and expired timers with 10 seconds or less remaining; expired
        /// timers always qualify because their remaining time is zero or below.
        /// </summary>
        protected override bool _IsFlickering()
        {
            if (Timer == null)
                return false;
            if (Timer.RemainingSeconds > 10)
                return false;
            if (Timer.IsPaused)
                return false;
            if (Timer.IsIdle)
                return false;
            return true;
        }

        public override string InstrumentName
        {
            get
            {
                if (Info == null)
                    return StringTable.Lookup(3227);
                return Info.NiceName;
            }
        }

        /// <summary>
        /// A timer's name if one is shown; otherwise a numbered label (slot + 1) for slots above 0
        /// or in configuration mode, and a generic label for slot 0.
        /// </summary>
        public override string LabelText
        {
            get
            {
                if (Timer != null)
                    return Timer.Name;

                if (SlotIndex > 0 || AppState.IsInstrumentConfigMode)
                {
                    int number = SlotIndex + 1;
                    return StringTable.Lookup(13494) + number.ToString() + StringTable.Lookup(7306);
                }
                return StringTable.Lookup(13503);
            }
        }

        /// <summary>
        /// Re-registers on every check. Slot 0 is always relevant; other slots are relevant only
        /// while they show a timer that is not idle or is locked, and never when there are no
        /// timers.
        /// </summary>
        public override bool IsRelevant
        {
            get
            {
                Register();
                if (SlotIndex == 0)
                    return true;
                if (AllTimers.Count == 0)
                    return false;
                if (Timer == null)
                    return false;
                if (!Timer.IsIdle)
                    return true;
                return Timer.IsLocked;
            }
        }

        /// <summary>
        /// With no timer, or with a timer picked for a free instrument rather than assigned, the
        /// click opens the timer panel. Otherwise a menu offers the actions valid for the state
        /// plus edit, and the click point is kept so a reset can reopen the menu there.
        /// </summary>
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            if (Timer == null || Timer.IsUnassigned)
            {
                CountdownTimer.OpenEditor(Timer);
                return;
            }

            PopupMenu menu = new PopupMenu(StringTable.Lookup(13447) + Timer.Name, Coordinate.Null, new Point(x, y), null);
            lastClickPoint = new Point(x, y);

            if (Timer.IsIdle)
            {
                menu.AddItem(StringTable.Lookup(381), StringTable.Lookup(1791), new PopupMenu.MenuItemSelectedDelegate(OnStartSelected));
            }
            else if (Timer.IsExpired || Timer.RemainingSeconds <= 0)
            {
                menu.AddItem(StringTable.Lookup(3125), StringTable.Lookup(1791), new PopupMenu.MenuItemSelectedDelegate(OnRestartSelected));
                menu.AddItem(StringTable.Lookup(1670), StringTable.Lookup(1670), new PopupMenu.MenuItemSelectedDelegate(OnResetSelected));
            }
            else if (Timer.IsPaused)
            {
                menu.AddItem(StringTable.Lookup(3133), StringTable.Lookup(1791), new PopupMenu.MenuItemSelectedDelegate(OnStartSelected));
                menu.AddItem(StringTable.Lookup(1670), StringTable.Lookup(1670), new PopupMenu.MenuItemSelectedDelegate(OnResetSelected));
            }
            else if (Timer.IsCountingDown)
            {
                menu.AddItem(StringTable.Lookup(3120), StringTable.Lookup(1732), new PopupMenu.MenuItemSelectedDelegate(OnPauseSelected));
                menu.AddItem(StringTable.Lookup(1670), StringTable.Lookup(1670), new PopupMenu.MenuItemSelectedDelegate(OnResetSelected));
            }

            menu.AddItem(StringTable.Lookup(13677), StringTable.Lookup(3227), new PopupMenu.MenuItemSelectedDelegate(OnEditSelected));
            menu.HighlightLastItem();
            menu.Show();
        }

        private void OnEditSelected(Coordinate coordinate, Point point, object item)
        {
            CountdownTimer.OpenEditor(Timer);
        }

        private void OnStartSelected(Coordinate coordinate, Point point, object item)
        {
            Timer.Start();
        }

        private void OnPauseSelected(Coordinate coordinate, Point point, object item)
        {
            Timer.Pause();
        }

        /// <summary>
        /// After the reset the menu reopens at the last click point, now offering start for the
        /// idle timer.
        /// </summary>
        private void OnResetSelected(Coordinate coordinate, Point point, object item)
        {
            Timer.Reset();
            OnClick(StringTable.Lookup(13462), this, lastClickPoint.X, lastClickPoint.Y);
        }

        private void OnRestartSelected(Coordinate coordinate, Point point, object item)
        {
            Timer.Restart();
        }

        /// <summary>
        /// The instrument always accepts clicks; assignments to the setter are ignored.
        /// </summary>
        public override bool Clickable
        {
            get { return true; }
            set { }
        }

        /// <summary>
        /// A negative slot is treated as slot 0. Returns whether any registered instrument covers
        /// the slot.
        /// </summary>
        public static bool IsSlotInUse(int slot)
        {
            if (slot < 0)
                slot = 0;

            TimerInstrument[] instruments = Instances;
            for (int i = 0; i < instruments.Length; i++)
            {
                TimerInstrument instrument = instruments[i];
                if (instrument != null && instrument.SlotIndex == slot)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Timer owning each slot after the last RefreshSlots; null for slots with no owner.
        /// </summary>
        public static CountdownTimer[] SlotAssignments = new CountdownTimer[SlotCount];
        /// <summary>
        /// Registry of instruments indexed by slot, filled by Register and emptied by
        /// ClearInstrumentSlots.
        /// </summary>
        internal static TimerInstrument[] Instances = new TimerInstrument[SlotCount];
    }

    /// <summary>
    /// Timer life cycle: Idle at full time, Running while counting, Paused after a pause or a
    /// Pause-mode acknowledgement, Expired once time runs out.
    /// </summary>
    public enum TimerState : int
    {
        Idle = 0,
        Running = 1,
        Paused = 2,
        Expired = 3,
    }

    /// <summary>
    /// Manual timers start only by user action; OnTakeoff timers also start, or restart after
    /// expiry, on the takeoff tick.
    /// </summary>
    public enum TimerKind : int
    {
        Manual = 0,
        OnTakeoff = 1,
    }

    /// <summary>
    /// What acknowledging an expiry does: Pause leaves the timer paused with no time left, Restart
    /// starts a new full countdown.
    /// </summary>
    public enum TimerMode : int
    {
        Pause = 0,
        Restart = 1,
    }
}
