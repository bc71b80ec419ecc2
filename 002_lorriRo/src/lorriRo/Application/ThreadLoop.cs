/*
 * Runs an action over and over on its own background thread, created through ThreadHandler with
 * findthreadstuck supplied alongside the loop body. The thread starts at once but stays idle,
 * checking every 250 ms, until Start sets the state to Started. Stop asks for Stopping, which the
 * loop turns into Stopped under the lock, and Dispose sets Aborted, which ends the thread. Each
 * pass sets a deadline that findthreadstuck compares against application time. Between passes the
 * loop sleeps either a fixed delay or, with PreciseDelay, the delay minus the time the action
 * took. The loop ends when MapEventRouter reports shutdown.
 */
using System;
using System.Threading;
using System.Diagnostics;
using lorriRo.Platforms;
using lorriRo.SerialDevices;

namespace lorriRo.Application
{
	public class ThreadLoop : IDisposable
	{
		#region Properties

      private string _Name;
      public string Name
      {
         get
         {
            return _Name;
         }
         private set
         {
            _Name = value;
         }
      }

      private ThreadState _State;
		public ThreadState State
		{
         get
			{
			   return _State;
         }
         private set
         {
            _State = value;
         }
      }

      private int _MillisecondDelay;
      public int MillisecondDelay
		{
         get
         {
            return _MillisecondDelay;
         }
         set
         {
            _MillisecondDelay = value;
         }
      }

      /// <summary>
      /// When true, the pause between passes is shortened by the time the action took, so passes
      /// start about every MillisecondDelay ms.
      /// </summary>
      public bool PreciseDelay;

      #endregion

      /// <summary>
      /// Counts passes and is only ever increased here, so "== 0" is true on the first pass alone
      /// and "&gt; 2" skips the first passes.
      /// </summary>
      private int loopsPerSecond;
      /// <summary>
      /// Absolute application time in ms after which a Started loop counts as stuck; 0 means no
      /// deadline has been set yet.
      /// </summary>
      private long MilliSecondsExpire;
      /// <summary>
      /// Limits the S0067 warning to one per ThreadLoop instance.
      /// </summary>
      private bool IsNmeaTimeoutS0067TriggerSet;

      public static ThreadLoop CreateHighPriority(string name, Action<ThreadLoop> action)
      {
	      return new ThreadLoop(name, action, ThreadPriority.AboveNormal);
      }

      public static ThreadLoop CreateLowPriority(string name, Action<ThreadLoop> action)
      {
         return new ThreadLoop(name, action, ThreadPriority.BelowNormal);
      }

      public static ThreadLoop CreateNormalPriority(string name, Action<ThreadLoop> action)
      {
         return new ThreadLoop(name, action, ThreadPriority.Normal);
      }

      public ThreadLoop(string name, Action action)
         : this(name, action, ThreadPriority.Normal)
      {

      }

      private readonly object Lock = new object();

      readonly Action MyAction;
      readonly Thread MyThread;

      public ThreadLoop(string name, Action action, ThreadPriority priority)
      {
         //Initialisation
         Name = name;
         // Default pause of 20 ms between passes.
         MillisecondDelay = 20;
         MyAction = action;
         MyThread = ThreadHandler.CreateThread(name, run, findthreadstuck);
         MyThread.IsBackground = true;
         State = ThreadState.Stopped;
         if (priority != ThreadPriority.Normal)
         {
            MyThread.Priority = priority;
         }
         MyThread.Start();
      }

      public ThreadLoop(string name, Action<ThreadLoop> action)
         : this(name, action, ThreadPriority.Normal)
      {

      }

      public ThreadLoop(string name, Action<ThreadLoop> action, ThreadPriority priority)
      {
         //Initialisation
         Name = name;
         MillisecondDelay = 20;
         MyThread = ThreadHandler.CreateThread(name, run, findthreadstuck);
         MyThread.IsBackground = true;
         State = ThreadState.Stopped;
         if (priority != ThreadPriority.Normal)
         {
            MyThread.Priority = priority;
         }

         // Wraps the action so that the callback receives this ThreadLoop, for example to change
         // its delay or stop it.
         MyAction = () => action(this);

         MyThread.Start();
      }

      /// <summary>
      /// Returns a message only when a deadline is set, has passed, and the loop is Started. For a
      /// deadline of 10000 and a time of 10500 it reports "stuck for 500 msecs". Otherwise it
      /// returns null.
      /// </summary>
      private string findthreadstuck()
      {
         var startmillisec = MilliSecondsExpire;
         if (startmillisec > 0)
         {
            if (Time.ApplicationTime.Milliseconds > MilliSecondsExpire)
            {
               if (State == ThreadState.Started)
               {
                  return "Thread " + Name + " is stuck for " + (Time.ApplicationTime.Milliseconds - MilliSecondsExpire) + " msecs" ;
               }
            }
         }
         return null;
      }

      private void run()
		{
		   var loopstart = Time.ApplicationTime.Milliseconds;
			while (!AppState.MapEventRouter.IsShuttingDown)
			{
			   try
			   {
				   // Deadline example: loopstart 1000 and a 20 ms delay give 1000 + 40 + 7000 =
				   // 8040. The first pass gets a further 10 × 20 = 200, which makes 8240.
				   MilliSecondsExpire = loopstart + 2 * MillisecondDelay + 7000;
				   if (loopsPerSecond == 0)
				   {
					   MilliSecondsExpire = MilliSecondsExpire + 10 * MillisecondDelay;
				   }
               loopsPerSecond++;
				   // While the loop is not Started, MyAction never runs. Shutdown and Aborted are
				   // checked here on each 250 ms wait.
				   while (State != ThreadState.Started)
				   {
					   if (AppState.MapEventRouter.IsShuttingDown)
					   {
						   return;
					   }
					   //Mutex is shortly lock to change state during 'wainting' loop
					   Lock.Execute("Stopping", delegate
					   {
						   // Only the loop thread completes the Stopping to Stopped transition,
						   // and it does so under the same lock that Start and Stop use.
						   if (State == ThreadState.Stopping)
						   {
							   State = ThreadState.Stopped;
						   }
					   });
					   if (State == ThreadState.Aborted)
					   {
						   Log.Info("{0} has beeing stopped", Name);
						   return;
					   }
					   Thread.Sleep(250);
				   }
				   MyAction();
				   if (PreciseDelay == false)
				   {
					   System.Threading.Thread.Sleep(MillisecondDelay);
				   }
				   else
				   {
					   // Example: a 100 ms delay with a 30 ms action sleeps 70 ms. A 400 ms action
					   // gives -300, which is out of range and falls back to 5 ms. A value above
					   // the delay occurs only when the measured execution time is negative.
					   Time.UpdateApplicationTime();
					   var execution = Time.ApplicationTime.Milliseconds - loopstart;
					   var remainingtime = MillisecondDelay - execution;
					   if ((remainingtime < 0) || (remainingtime > MillisecondDelay))
					   {
						   if (loopsPerSecond > 2)
						   {
							   // Lags of more than 300 ms on the "SerialDataBase" loop are added
							   // to the NmeaOutputController counters. laglooppersec is the number
							   // of lags per thousand passes: 25 lags in 50 passes give 500.
							   // meanlag is the average lag in ms.
							   if ((remainingtime < 0) && (Name == "SerialDataBase"))
							   {
								   if (remainingtime < -300)
								   {
									   NmeaOutputController.LagCount++;
									   NmeaOutputController.TotalLagMsec += (int)(-remainingtime);
									   var laglooppersec = 1000 * NmeaOutputController.LagCount / loopsPerSecond;
									   var meanlag = NmeaOutputController.TotalLagMsec / NmeaOutputController.LagCount;
									   // Lag messages are written only for the first 40 lags.
									   if (NmeaOutputController.LagCount <= 40)
									   {
										   Log.Warn(
											   "It seems that Thread {0}has been delayed of {1}msec. LagCount={2}, TotalLagMsec={3}, LagMean={4}, LaglooppersecMean={5}",
											   remainingtime, MillisecondDelay, NmeaOutputController.LagCount, NmeaOutputController.TotalLagMsec,
											   meanlag, laglooppersec);
									   }
									   // Fires once when there are more than 3 lags totalling over
									   // 12 s, and either the mean lag is above 1 s or more than
									   // 20 lags make up at least 400 per thousand passes.
									   if (IsNmeaTimeoutS0067TriggerSet == false &&
										   NmeaOutputController.LagCount > 3 &&
										   NmeaOutputController.TotalLagMsec > 12000 &&
										   (meanlag > 1000 ||
											(laglooppersec >= 400 && NmeaOutputController.LagCount > 20)
										   )
										  )
									   {
										   IsNmeaTimeoutS0067TriggerSet = true;
										   Log.Warn("S0067: Several NMEA lags cause potential NMEA command queues.");
									   }
								   }
							   }
							   else
							   {
								   Log.Warn("It seems that Thread {0}has been delayed of {1}msec -- more than expectd {2}msec.", Name, remainingtime, MillisecondDelay);
							   }
						   }

						   remainingtime = 5;
					   }

					   Thread.Sleep((int)remainingtime);
				   }
				   // The next execution time is measured from here, after the sleep, so it covers
				   // only the work of the next pass.
				   Time.UpdateApplicationTime();
				   loopstart = Time.ApplicationTime.Milliseconds;
			   }
			   catch (Exception ex)
			   {
				   // A failing action is logged through ErrorLimited and the loop keeps going
				   // after one delay. loopstart is not refreshed on this path.
				   Log.ErrorLimited("Thread {0} failed: {1}", Name, ex);
				   Thread.Sleep(MillisecondDelay);
			   }
			} //while
		}

		/// <summary>
		/// Start, Stop and Dispose only set State under Lock. The loop thread reacts on its next
		/// pass.
		/// </summary>
		public void Start()
		{
			Lock.Execute("Start Loop", delegate
			{
				Log.Info("Start: {0} ({1} msec)", Name, MillisecondDelay);
				State = ThreadState.Started;
			});
		}

		public void Stop()
		{
			Lock.Execute("Stop Loop", delegate { State = ThreadState.Stopping; });
		}

		/// <summary>
		/// Does not wait for the thread. Aborted differs from Started, so the next pass enters the
		/// waiting loop and the thread returns there.
		/// </summary>
		public void Dispose()
		{
			Log.Info("Dispose: {0}", Name);
			Lock.Execute("Abort Loop", delegate
			{
				Log.Info("Abort: {0}", Name);
				State = ThreadState.Aborted;
			});
		}

		public enum ThreadState
		{
			Started,
			Stopping,
			Stopped,
			Aborted
		}
	}
}
