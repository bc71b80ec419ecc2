using System;
using System.Collections.Generic;
using System.Threading;

namespace lorriRo.Application
{
	/// <summary>
	/// Timer is a system for enforcing periodic updates like a traditional threading timer,
	/// but driven by a shared master timer instead of running on its own thread.<br />
	/// The master timer ticks every 20 milliseconds, which limits the precision of every Timer.<br />
	/// Specify the timer interval by setting the Interval property (unit is milliseconds).
	/// </summary>
	public class Timer : IDisposable, ITimer
	{
		// Timing is based on a master timer providing ticks to all child timers.
		// When a child timer elapses it raises its Tick event from the master timer's tick.

		#region Fields

		private string _name;

		private bool _enabled;
		private int _tickInterval;
		private bool _isFirstTickImmediate;

		protected Time _nextUpdateTime;
		private EventHandler _eventHandler;

		static List<Timer> _startedTimers;
		static List<Timer> _tempTimers;
		static List<Timer> _timers;
		static object _timersLock;
		static Time _lastTimerStartedTime;
		static long _masterTimerTickCount;

		#endregion Fields

		#region Properties

		/// <summary>
		/// Identifies the timer.
		/// </summary>
		public string Name
		{
			get { return _name; }
			private set { _name = value; }
		}

		/// <summary>
		/// Whether the timer is enabled or not. Enabling the timer queues it to start on the next master timer tick.
		/// </summary>
		public bool Enabled
		{
			get { return _enabled; }

			set
			{
				// Returns early only when the flag already matches and the active list agrees with
				// it. A timer still in the active list while disabled, or missing while enabled,
				// gets queued again.
				if (_enabled == value && _timers.Contains(this) == _enabled)
				{
					return;
				}

				_enabled = value;

				if (_enabled)
				{
					// Starting and stopping only queue the timer. The active list changes on the
					// next master tick, under the same lock.
					Lock.Execute(_timersLock, "Timer.Timer", StartTimer);
				}
				else
				{
					Lock.Execute(_timersLock, "Timer.Timer", StopTimer);
				}
			}
		}

		/// <summary>
		/// If true, then the first tick will occur as soon as it can after the timer is started, otherwise
		/// it will occur after the timer's Interval.
		/// </summary>
		public bool IsFirstTickImmediate
		{
			get { return _isFirstTickImmediate; }
			private set { _isFirstTickImmediate = value; }
		}

		/// <summary>
		/// The length of the timer interval in msec.
		/// </summary>
		public int Interval
		{
			get { return _tickInterval; }
			set { _tickInterval = value; }
		}

		/// <summary>
		/// Count of the master timer ticks.
		/// </summary>
		public static long MasterTimerTickCount
		{
			get { return _masterTimerTickCount; }
			private set { _masterTimerTickCount = value; }
		}

		/// <summary>
		/// Event handler invoked when the timer expires after the Interval.
		/// </summary>
		public event EventHandler Tick
		{
			add
			{
				EventHandler oldHandler;
				EventHandler newHandler;

				// Lock-free add: retries until the handler field still holds the value read, so
				// concurrent subscribers are not lost.
				do
				{
					oldHandler = this._eventHandler;
					newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref this._eventHandler, newHandler, oldHandler) != oldHandler);
			}
			remove
			{
				EventHandler oldHandler;
				EventHandler newHandler;

				do
				{
					oldHandler = this._eventHandler;
					newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref this._eventHandler, newHandler, oldHandler) != oldHandler);
			}
		}

		#endregion Properties

		#region Constructor

		static Timer()
		{
			_timers = new List<Timer>();
			// Tick processing is skipped while application time is below the start time of the
			// last timer that was started.
			_lastTimerStartedTime = Time.MinimumValue;
			_timersLock = new object();
			_tempTimers = new List<Timer>();
			_startedTimers = new List<Timer>();

			ITimer masterTimer = Platform.Instance.CreateMasterTimer();
			// Every timer's precision is bounded by this 20 ms period. For example, a 50 ms
			// interval fires on ticks near 60 ms.
			masterTimer.Interval = 20;
			masterTimer.Tick += delegate( object sender, EventArgs e )
			{
				MasterTimerTickCount++;
				Time.UpdateApplicationTime();
				if (Time.ApplicationTime.Milliseconds < _lastTimerStartedTime.Milliseconds)
					return;
				UpdateMasterTimer();
			};
			masterTimer.Enabled = true;
		}

		/// <summary>
		/// Constructs a new disabled timer who first raises the Tick event after msecInterval has elapsed from being enabled.
		/// </summary>
		/// <param name="name">Name of the Timer.</param>
		/// <param name="msecInterval">The length of the timer interval in milliseconds.</param>
		/// <param name="tickHandler">An optional handler attached to the Tick event.</param>
		public Timer(string name, int msecInterval, EventHandler tickHandler)
		{
			Name = name;
			_tickInterval = msecInterval;
			if(tickHandler != null)
			{
				Tick += tickHandler;
			}

			_enabled = false;
		}

		#endregion Constructor

		#region Destructor

		~Timer()
		{
			if (_enabled)
				Enabled = false;
			if (_eventHandler != null)
				_eventHandler = null;
		}

		public void Dispose()
		{
			if (_enabled)
				Enabled = false;
			if (_eventHandler != null)
				_eventHandler = null;
		}

		#endregion Destructor

		#region Methods

		/// <summary>
		/// Changes the callback timer settings.
		/// </summary>
		/// <param name="timeTilNextTick">The amount of time (in milliseconds) before the timer's next tick. Zero means fire immediately.</param>
		/// <param name="tickInterval">The time (in milliseconds) between subsequent timer ticks. Values below 10 are raised to 10.</param>
		public void Change(int timeTilNextTick, int tickInterval)
		{
			// Unlike Interval, the first delay is not clamped. Zero or a negative value fires on
			// the next master tick.
			_nextUpdateTime.Milliseconds = Time.ApplicationTime.Milliseconds + timeTilNextTick;
			if (tickInterval < 10)
				tickInterval = 10;

			Interval = tickInterval;
		}

		///<returns>A string identifying the timer.</returns>
		public override string ToString()
		{
			return "Timer name=" + Name + ", tickInterval=" + _tickInterval + ", handler=" + _eventHandler + ", ";
		}

		/// <summary>
		/// Updates any stopped and started timers, and raises
		/// any eligible timers' Tick events;
		/// </summary>
		static void UpdateMasterTimer()
		{
			try
			{
				Time currentTime = Time.ApplicationTime;
				Time earliestNextTime = Time.MaximumValue;

				// Stops are applied before starts. A timer that is both stopped and restarted in
				// one tick is removed and then added again with a fresh schedule.
				Lock.Execute(_timersLock, "Timer.Timer", () =>
				{
					foreach (Timer timer in _tempTimers)
					{
						int index = _timers.IndexOf(timer);
						if (0 <= index)
						{
							_timers.RemoveAt(index);
						}
					}

					_tempTimers.Clear();

					// A timer already in the active list keeps its schedule. Its IndexOf check
					// also drops duplicate start requests.
					foreach (Timer timer in _startedTimers)
					{
						if (_timers.IndexOf(timer) < 0)
						{
							_timers.Add(timer);

							if (timer.IsFirstTickImmediate)
							{
								timer._nextUpdateTime = currentTime;
							}
							else
							{
								timer._nextUpdateTime.Milliseconds = currentTime.Milliseconds + timer._tickInterval;
							}

							if (timer._nextUpdateTime.Milliseconds < earliestNextTime.Milliseconds)
							{
								earliestNextTime.Milliseconds = timer._nextUpdateTime.Milliseconds;
							}
						}
					}

					_startedTimers.Clear();
				});

				// Iterates outside the lock. Handlers that enable or disable timers only touch the
				// pending lists, so _timers is not changed mid-loop.
				for (int i = _timers.Count - 1; 0 <= i; i--)
				{
					Timer timer = _timers[i];
					if (timer._nextUpdateTime.Milliseconds <= currentTime.Milliseconds)
					{
						try
						{
							EventHandler tickHandler = timer._eventHandler;
							if (tickHandler != null)
							{
								tickHandler(timer, EventArgs.Empty);
							}
						}
						catch (Exception e)
						{
							Log.Error("Error in timer {0}: {1}", timer, e);
						}

						// Advances from the scheduled time, not the actual time, to avoid drift.
						// If the timer has fallen a full interval behind, it snaps to now and
						// fires once on the next tick rather than firing repeatedly to catch up.
						timer._nextUpdateTime.Milliseconds += timer._tickInterval;
						if (timer._nextUpdateTime.Milliseconds <= currentTime.Milliseconds)
						{
							timer._nextUpdateTime.Milliseconds = currentTime.Milliseconds;
						}
					}

					// earliestNextTime is computed but not read after the loop.
					if (timer._nextUpdateTime.Milliseconds < earliestNextTime.Milliseconds)
					{
						earliestNextTime.Milliseconds = timer._nextUpdateTime.Milliseconds;
					}
				}

			}
			catch (Exception e)
			{
				Log.Error("Error in MasterTimerTickHandler: {0}", e);
			}
		}

		void StartTimer()
		{
			_startedTimers.Add(this);
			_lastTimerStartedTime = Time.ApplicationTime;
		}

		void StopTimer()
		{
			_startedTimers.RemoveAll(t => t == this);
			if (!_tempTimers.Contains(this))
			{
				_tempTimers.Add(this);
			}
		}

		#endregion Methods
	}
}
