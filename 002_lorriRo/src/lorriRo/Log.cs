using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
	/// <summary>
	/// esectional's part of the log. The log itself is the launcher's (005_SingleInstance/src/lorriRo/Log.cs,
	/// compiled here too); this part adds the members that only 002 calls: Exceptions, tick lines, the clock
	/// check, the file rename after a clock correction and the recent debug lines.
	/// </summary>
	public partial class Log
	{
		/// <summary>
		/// The exception log (exceptions.log in the user folder): Log.Exceptions.Log(source, ex) and
		/// Log.Exceptions.ShowMessage reach lorriRo.Core.ExceptionLog's static members.
		/// </summary>
		public class Exceptions : lorriRo.Core.ExceptionLog
		{
		}

		/// <summary>
		/// Set once a user has confirmed a large download, so the log shows it.
		/// </summary>
		public static bool LargeDownloadAttempted;

		/// <summary>
		/// Name of the last sector tree whose loading hit an OverflowException.
		/// </summary>
		public static string EncounteredOverflowException;

		/// <summary>
		/// Recent debug-level lines, newest last, that the map control can draw over the map.
		/// </summary>
		public static readonly List<string> DebugLines = new List<string>();
		public static int MaxDebugLines = 10;

		/// <summary>
		/// When set (a hidden search text sets 200 ms), WriteTickToLogFile writes a tick line at
		/// most this often. Null: no tick lines.
		/// </summary>
		public static Time TickInterval = Time.Null;
		private static Time s_NextTickTime = Time.Null;
		private static int s_TickCount = 0;

		/// <summary>
		/// Path of the running program (esectional.exe).
		/// </summary>
		public static partial string GetRunningFilename()
		{
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Log).Assembly;
			return assembly.Location;
		}

		/// <summary>
		/// Called by the UI's log timer: flushes pending lines (as Update does) and, when
		/// TickInterval is set and has passed, writes a tick line with the wall clock.
		/// </summary>
		public static void WriteTickToLogFile()
		{
			Update();
			if (TickInterval.Milliseconds <= 0)
				return;
			Time now = TimeNow;
			if (s_NextTickTime.Milliseconds != Time.Null.Milliseconds && now < s_NextTickTime)
				return;
			s_NextTickTime = now + TickInterval;
			s_TickCount++;
			Info("<TICK#{0}> {1:HH:mm:ss.fff}", s_TickCount, DateTime.Now);
		}

		/// <summary>
		/// The system clock is taken as wrong when it reads earlier than the time the running
		/// program was written: a device whose clock was reset.
		/// </summary>
		public static bool IsClockWrong()
		{
			try
			{
				DateTime built = File.GetLastWriteTimeUtc(GetRunningFilename());
				return Time.GetNativeUtcNow() < built;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Flushes every line for the next given minutes (the demo flight and EFIS mode ask for
		/// it), then goes back to flushing errors only.
		/// </summary>
		public static void EnableAlwaysFlush(int minutes)
		{
			s_AlwaysFlushUntil = TimeNow + Time.FromMinutes(minutes);
			Flush();
		}

		/// <summary>
		/// After the clock was corrected by hours, the file's timestamped name is wrong: the log
		/// file is renamed to a name stamped with the corrected time and writing goes on there.
		/// </summary>
		public static void ChangeFileName()
		{
			if (s_LogWriter == null || LogFileName == null)
				return;
			lock (s_Lock)
			{
				string newName = LogFolderPath + GetTimeStampedFilename("log", Time.Now);
				if (newName == LogFileName)
					return;
				try
				{
					s_LogWriter.Flush();
					s_LogWriter.Close();
					File.Move(LogFileName, newName);
					LogFileName = newName;
				}
				catch (Exception e)
				{
					WriteConsole("Log.ChangeFileName failed: {0}", e.Message);
				}
				s_LogWriter = new StreamWriter(LogFileName, true);
			}
		}

		/// <summary>
		/// Writes to the console (the debugger's output) as well as to the log at debug level.
		/// </summary>
		public static void WriteConsole(string formattedMessageWithArgs, params object[] args)
		{
			string text = GetFormattedMessage(formattedMessageWithArgs, args);
			Console.WriteLine(text);
			Debug(true, text);
		}

		static partial void OnLineLogged( LogLevel level, string message )
		{
			if ( level >= LogLevel.Debug )
			{
				lock ( DebugLines )
				{
					DebugLines.Add( message );
					while ( DebugLines.Count > MaxDebugLines )
						DebugLines.RemoveAt( 0 );
				}
			}
		}
	}
}
