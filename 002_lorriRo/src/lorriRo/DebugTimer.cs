/*
 * Times named events in milliseconds with Environment.TickCount and builds a short log of timed
 * messages. StartEvent saves a start tick in the shared static TimedEvents dictionary, creating
 * the entry on first use. EndEvent reads that tick back, stores the difference in the entry's
 * values slot and returns it. Both do nothing while Enabled is false. ResetLogMsg sets the zero
 * point that AppendLogMsg measures each message from. All state is static and shared by every
 * caller.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public class DebugTimer
	{
		public class TimedEventsItem
		{
			public string Name;
			public int Index;
			public int StartTime;
			public int[] values = new int[1];
		}

		public static Dictionary<string, DebugTimer.TimedEventsItem> TimedEvents;

		/// <summary>
		/// Set once in the static constructor; GetMills measures from it.
		/// </summary>
		private static int startTicks;

		public static bool Enabled;

		/// <summary>
		/// Stays 0 until ResetLogMsg runs, so AppendLogMsg called before any reset reports raw
		/// TickCount values.
		/// </summary>
		private static int logStartTicks;

		public static string LogMsg;

		static DebugTimer()
		{
			DebugTimer.TimedEvents = new Dictionary<string, DebugTimer.TimedEventsItem>();
			DebugTimer.startTicks = Environment.TickCount;
			DebugTimer.LogMsg = null;
		}

		public static void StartEvent(string name)
		{
			if (DebugTimer.Enabled)
			{
				DebugTimer.TimedEventsItem timedEventsItem;
				if (!DebugTimer.TimedEvents.ContainsKey(name))
				{
					timedEventsItem = new DebugTimer.TimedEventsItem();
					timedEventsItem.Index = 0;
					timedEventsItem.Name = name;
					DebugTimer.TimedEvents.Add(name, timedEventsItem);
				}
				else
				{
					timedEventsItem = DebugTimer.TimedEvents[name];
				}
				timedEventsItem.StartTime = Environment.TickCount;
			}
		}

		public static void ClearEventResult(string name)
		{
			if (DebugTimer.TimedEvents.ContainsKey(name))
			{
				DebugTimer.TimedEvents.Remove(name);
			}
		}

		/// <summary>
		/// Unlike StartEvent and EndEvent, this ignores Enabled. A name with no entry gets a new
		/// one whose StartTime is 0.
		/// </summary>
		public static void SetEventResult(string name, int msec)
		{
			DebugTimer.TimedEventsItem timedEventsItem;
			if (!DebugTimer.TimedEvents.TryGetValue(name, out timedEventsItem))
			{
				timedEventsItem = new DebugTimer.TimedEventsItem();
				timedEventsItem.Index = 0;
				timedEventsItem.Name = name;
				DebugTimer.TimedEvents[name] = timedEventsItem;
			}
			timedEventsItem.values[timedEventsItem.Index] = msec;
		}

		public static int EndEvent(string name)
		{
			if (!DebugTimer.Enabled || !DebugTimer.TimedEvents.ContainsKey(name))
			{
				return 0;
			}
			DebugTimer.TimedEventsItem timedEventsItem = DebugTimer.TimedEvents[name];
			// Example: a start tick of 1000 and a current tick of 1250 gives 250.
			int elapsedMs = Environment.TickCount - timedEventsItem.StartTime;
			timedEventsItem.values[timedEventsItem.Index] = elapsedMs;
			if (timedEventsItem.Index > 5)
			{
				timedEventsItem.Index = 0;
			}
			return elapsedMs;
		}

		public static int GetMills()
		{
			return Environment.TickCount - DebugTimer.startTicks;
		}

		public static void ResetLogMsg()
		{
			DebugTimer.logStartTicks = Environment.TickCount;
			DebugTimer.LogMsg = "";
		}

		public static void AppendLogMsg(string msgAdd)
		{
			// The offset is measured from the last ResetLogMsg, not from the previous append.
			int elapsedMs = Environment.TickCount - DebugTimer.logStartTicks;
			if (string.IsNullOrEmpty(DebugTimer.LogMsg))
			{
				DebugTimer.LogMsg = msgAdd + " = " + elapsedMs;
			}
			else
			{
				DebugTimer.LogMsg = string.Concat(new object[]
				{
					DebugTimer.LogMsg,
					"\r\n",
					msgAdd,
					" = ",
					elapsedMs
				});
			}
			// Keeps only the newest 120 characters, so a 150-character log loses its first 30.
			if (DebugTimer.LogMsg.Length > 120)
			{
				DebugTimer.LogMsg = DebugTimer.LogMsg.Substring(DebugTimer.LogMsg.Length - 120);
			}
		}
	}
}
