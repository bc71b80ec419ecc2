/*
 * Static, process-wide logger that holds messages in a queue until Initialize, then filters,
 * timestamps and writes them to a time-stamped text file in the log folder. Each level method
 * (Verbose through Critical, and Break) formats the text with a thread tag. HandleLogMessage then
 * either buffers the message or passes it to IsLogAccepted. From there WriteLineToLogFile
 * collapses runs of identical lines before _WriteLineToLogFile appends them. Initialize must run
 * once to open the file and replay the queue. Update should be called regularly so buffered lines
 * get flushed, and OnShutdown closes the writer. Shared static state is guarded by s_Lock.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace lorriRo
{
	public partial class Log
	{
		//***********   Internally managed Startup data  *********************
		public delegate void LogMessageHandler( string message );
		/// <summary>
		/// Optional callback; when it returns non-null text, IsLogAccepted puts that text in
		/// brackets before each accepted line.
		/// </summary>
		protected static Func<string> GetLogPrefix;
		protected static LogMessageHandler DebugMessageHandler;
		protected static LogMessageHandler InfoMessageHandler;
		protected static LogMessageHandler WarningMessageHandler;
		protected static LogMessageHandler ErrorMessageHandler;
		protected static LogMessageHandler BreakMessageHandler;
		public enum LogLevel
		{
			Critical = 0,
			Error = 1,
			Warning = 2,
			Info = 3,
			Debug = 4,
			Verbose = 5
		}

		//***********   Internally managed Startup data  *********************
		public static readonly bool DisableAllLogging = false;

		//***********   Configurable through Application's Constants  *********************
		public static bool EnableAllDebugMessages = false;
		/// <summary>
		/// Level ceiling tested by IsLogAccepted: a message whose level number is above it is
		/// rejected and counted in LogMessagesRejected.
		/// </summary>
		public static LogLevel Verbosity = LogLevel.Info;
		public static LogLevel ConsoleVerbosity = LogLevel.Info;
		public static bool ConsoleReceivesAllEnabled = false;
		/// <summary>
		/// Only widens the early gate in Verbose, Debug and Info; IsLogAccepted still compares
		/// against Verbosity alone, so a level allowed here but above Verbosity is still rejected.
		/// </summary>
		public static LogLevel ForceVerbosity = LogLevel.Info;
		public static bool AlwaysFlush = false;
		public static bool IsRunningInWebPlayer = false;
		/// <summary>
		/// Stays -1 unless Initialize finds queued startup messages; it then holds how many were
		/// replayed.
		/// </summary>
		public static int EarlyMessageCount = -1;
		// Read each time: esectional (which also compiles this file) logs before Constants.UserDir is set.
		public static string LogFolderPath { get { return Constants.UserDir + "#Logs\\"; } }
		public static string SoftwareVersion { get; private set; }
		/// <summary>
		/// Cap on characters written (output.Length, newline not counted); once reached,
		/// _WriteLineToLogFile drops every later line, errors included.
		/// </summary>
		public static int MaxBytesNormal = 100000;
		private static Time s_AlwaysFlushUntil = Time.Null;
		private static object s_Lock = new object();

		/// <summary>
		/// Runs before first use and replaces the field defaults above with debug-level,
		/// always-flushing settings; the readonly DisableAllLogging may be assigned only here or at
		/// its declaration.
		/// </summary>
		static Log()
		{
			AlwaysFlush = true;
			EnableAllDebugMessages = true;
			Verbosity = LogLevel.Debug;
			ConsoleVerbosity = LogLevel.Debug;
			ConsoleReceivesAllEnabled = true;
			ForceVerbosity = LogLevel.Debug;
			DisableAllLogging = false;
		}

		/// <summary>
		/// Pairs a log file path with its last-write ticks; CompareTo orders by ticks ascending, so
		/// a sorted list starts with the oldest file.
		/// </summary>
		struct FileEntry : IComparable<FileEntry> 
		{
			public long Ticks;
			public String Filename;

			public override string ToString()
			{
				DateTime t = new DateTime( Ticks);
				string output = "File '" + Filename + "'[" + t + "]";
				return output;
			}
			#region IComparable<FileEntry> Members

			public int CompareTo(FileEntry other)
			{
				if ( other.Ticks > Ticks )
					return -1;
				else if (other.Ticks < Ticks)
					return 1;
				else
					return 0;
			}

			#endregion

		}

		/// <summary>
		/// Only acts when at least maxFileCount files match. It then sorts them oldest first and
		/// deletes the oldest until minFileCount remain: 20 matches with limits 20 and 10 deletes
		/// the 10 oldest, while 19 matches deletes none. A failure to delete one file is swallowed
		/// and the loop continues.
		/// </summary>
		public static void EliminateExcessLogFiles( String folderPath, string filematch, int maxFileCount, int minFileCount )
		{
			string[] fileArray = null;
			List<string> excessFiles = null;
			try
			{
				fileArray = Directory.GetFiles( folderPath, filematch );
				if (fileArray != null && fileArray.Length >= maxFileCount)
				{
					List<FileEntry> info = new List<FileEntry>( fileArray.Length );
					for (int i = 0; i < fileArray.Length; i++)
					{
						string filepath = fileArray[i];
						// Falls back to folderPath plus the entry when the entry alone is not
						// found as a path.
						if (!File.Exists( filepath ))
							filepath = folderPath + filepath;
						if (File.Exists( filepath ))
						{
							FileInfo fi = new FileInfo( filepath );
							DateTime lastTime = fi.LastWriteTime;
							FileEntry fe = new FileEntry() { Filename = filepath, Ticks = lastTime.Ticks};
							info.Add( fe );
							
						}
					}
					info.Sort();
					int fileCountToDelete = info.Count - minFileCount;
					excessFiles = new List<string>( fileCountToDelete );
					for (int i = 0; i < fileCountToDelete; i++)
					{
						FileEntry fe = info[i];
						excessFiles.Add( fe.Filename );
					}
				}
			} catch
			{
				// If anything in the gathering step throws, every matched file is queued for
				// deletion, not just the excess ones.
				if( fileArray != null )
					excessFiles = new List<string>(fileArray);
			}
			try
			{
				if (excessFiles != null)
				{
					for (int i = 0; i < excessFiles.Count; i++)
					{
						String file = excessFiles[i];
						if (!File.Exists( file ))
							file = folderPath + file;
						if (File.Exists( file ))
						{
							try
							{
								File.Delete( file );
							} catch
							{
							}
						}
					}
				}
			} catch
			{
			}
		}
		private static void _EliminateExcessLogFiles()
		{
			// Keeps the ten newest .txt files once twenty or more exist in the log folder.
			EliminateExcessLogFiles( LogFolderPath, "*.txt", 20, 10 );
		}
		public static string GetTimeStampedFilename( String prefix)
		{
			return GetTimeStampedFilename( prefix, DateTime.Now );
		}

		/// <summary>
		/// Fields are not zero-padded: with prefix log, 9:05:07.042 gives
		/// log_year_month_day-9.5.7.42.txt. Names collide only when two calls fall in the same
		/// millisecond.
		/// </summary>
		public static string GetTimeStampedFilename( String prefix, DateTime d )
		{
			string filename = prefix + "_" + d.Year.ToString() + "_" + d.Month.ToString() + "_" + d.Day + "-" + d.Hour.ToString() + "." + d.Minute.ToString()
				+ "." + d.Second + "." + d.Millisecond + ".txt";
			return filename;
		}

		/// <summary>
		/// Path of the running program: each program that compiles this file gives its own
		/// (navi.exe: lorriRo/Log.Navi.cs; esectional.exe: 002's lorriRo/Log.cs).
		/// </summary>
		public static partial string GetRunningFilename();

		/// <summary>
		/// Called for each accepted line; esectional keeps its recent debug lines.
		/// </summary>
		static partial void OnLineLogged( LogLevel level, string message );

		private static bool IsAlwaysFlushing
		{
			// True while AlwaysFlush is set, or while a non-null s_AlwaysFlushUntil still lies
			// ahead of the application clock; _WriteLineToLogFile then flushes after every line.
			get { return AlwaysFlush || (s_AlwaysFlushUntil.Milliseconds != Time.Null.Milliseconds && TimeNow < s_AlwaysFlushUntil); }
		}

		/// <summary>
		/// Index of a thread in the order threads first logged (the number shown as Thread#n);
		/// a new thread gets the next index.
		/// </summary>
		public static int GetThreadIndex( Thread thread )
		{
			// Locking the list keeps two new threads from getting the same index. Indexes start at
			// 0 (the Count of the empty list), and the shown code only adds, so a thread keeps its
			// index once assigned.
			lock ( s_Threads )
			{
				int threadIndex = s_Threads.IndexOf(thread);
				if ( threadIndex < 0) // for now we only print 1st based indexes based on order they first log a message...
				{
					threadIndex = s_Threads.Count;
					s_Threads.Add( thread );
				}
				return threadIndex;
			}
		}

		/// <summary>
		/// Opens the log writer for Initialize. Web-player runs never open a file. Old logs are
		/// pruned before the new name is built, so the new file is not counted. Any failure leaves
		/// s_LogWriter null and IsFileWritingAllowed false, so later writes become no-ops.
		/// </summary>
		private static void _CreateLogFile()
		{
			if ( IsRunningInWebPlayer )
			{
				IsFileWritingAllowed = false;
				return;
			}

			// Don't do this if called more than once...
			if (s_LogWriter != null)
			{
				// Written directly rather than through Warn, so it bypasses the level filter.
				WriteLineToLogFile( LogLevel.Warning, "_CreateLogFile() called more than once" );
				return;
			}
			s_StartTicks = Environment.TickCount;
			try
			{
				_EliminateExcessLogFiles();
				string runningAppFilename = System.IO.Path.GetFileName( GetRunningFilename() );

				LogFileName = LogFolderPath + GetTimeStampedFilename( "log" ) ;

				if (!Directory.Exists( LogFolderPath ))
					Directory.CreateDirectory( LogFolderPath );
				// A same-named file is deleted; if that fails, the new name gets
				// Environment.TickCount appended instead.
				if( File.Exists( LogFileName ) )
				{
					try
					{
						File.Delete( LogFileName );
					} catch
					{
						// If file could not be deleted, cause it may be locked by another thread, 
						//  just rename it, so we get an appended log for inspection
						LogFileName = LogFileName.Replace( ".txt", Environment.TickCount.ToString() + ".txt");
					}
				}
				// false means an existing file is overwritten, not appended to.
				s_LogWriter = new StreamWriter( LogFileName, false ); // truncate old logfile
				string softwareVersionStr = null;
				try
				{
					// Takes the first non-blank line. If the file is missing or has no such line,
					// ReadLine eventually returns null, Trim throws, and the version becomes ERR.
					TextReader reader = File.OpenText( Path.Combine( Constants.AppDir, "softwareversion.txt" ) );
					do
					{
						softwareVersionStr = reader.ReadLine();
					} while ( String.IsNullOrEmpty( softwareVersionStr.Trim( ) ) );
					reader.Close( );
				} catch( Exception )
				{
					softwareVersionStr = "ERR";
				}
				SoftwareVersion = softwareVersionStr;
				s_LogWriter.WriteLine( "lorriRo - Application Debug Log, App Rev: " + softwareVersionStr );
				s_LogWriter.Flush( );

				IsFileWritingAllowed = true;
			} catch
			{ // can't open log file - not critical
				// Turning off file writing, so custom StreamWriters can be used instead.
				IsFileWritingAllowed = false;
				s_LogWriter = null;
			}
		}
		public static bool IsInitialized
		{
			get;
			private set;
		}
		public static void Initialize()
		{
			if (IsInitialized)
			{
				Log.Warn( "Log.OnInitialized() - Attempted Initialization more than once." );
				return;
			}
			// Set before the file is created and the queue replayed, so replayed messages go
			// straight through IsLogAccepted instead of being queued again.
			IsInitialized = true;
			if( DisableAllLogging )
				return;
			_CreateLogFile();

			// Early messages are captured into a queue before the real log
			//      is available.  Then, they are played back after the log file is created.
			if (s_MessagesAtStartup != null && s_MessagesAtStartup.Count > 0)
			{
				EarlyMessageCount = s_MessagesAtStartup.Count;
				bool block = false;
				foreach( LogMessage msg in s_MessagesAtStartup )
				{
					// block becomes true if any queued entry was enabled; the START and END
					// markers receive it as their isEnabled flag.
					block |= msg.IsEnabled; // if anyone is enabled, block the message Warning.

				}
				Warn( block, "====== START ====== Log.OnInitialized() - called with messages in queue: {0}", s_MessagesAtStartup.Count );

				foreach (LogMessage msg in s_MessagesAtStartup)
				{
					switch (msg.LogLevel)
					{
						case LogLevel.Debug:
							Debug( msg.IsEnabled, msg.Message );
							break;
						case LogLevel.Info:
							Debug( msg.IsEnabled, msg.Message );
							break;
						case LogLevel.Warning:
							Warn( msg.IsEnabled, msg.Message );
							break;
						case LogLevel.Error:
							Error( msg.Message );
							break;
						default:
							Error( msg.Message );
							break;
					}
				}
				// HandleLogMessage recreates the queue only while IsInitialized is false, and the
				// shown code never resets it.
				s_MessagesAtStartup.Clear();
				s_MessagesAtStartup = null;
				Warn( block, "======= END ======= Log.OnInitialized() - called with messages in the queue" );


			}
		}
		/// <summary>
		/// Writes a closing marker and closes the writer; afterwards WriteLineToLogFile sees a null
		/// writer and drops lines, and Flush does nothing.
		/// </summary>
		public static void OnShutdown()
		{
			if (s_LogWriter != null)
			{
				s_LogWriter.WriteLine( "SHUTTING DOWN LOG" );
				s_LogWriter.Flush();
				s_LogWriter.Close();
				s_LogWriter = null;
			}
		}

		/// <summary>
		/// A message held before initialization; IsEnabled is read only during Initialize's replay.
		/// </summary>
		public struct LogMessage
		{
			public LogMessage( LogLevel level, String message )
			{
				this.LogLevel = level;
				Message = message;
				IsEnabled = true;  // assumes it will be printed back if It was generated and also in the queue list
			}

			public LogMessage( LogLevel level, bool isEnabled, String message )
				: this( level, message )
			{
				// error and critical are always enabled...
				IsEnabled = isEnabled || level <= LogLevel.Error;
				
			}
			public LogLevel LogLevel;
			public string Message;
			public bool IsEnabled;

		}
		static List<LogMessage> s_MessagesAtStartup = null;
		public static int StartupMessageQueueSize = 40;
		public static int LogMessagesRejected = 0;// This counts the total number of messages that have been rejected - via a call to _Log() (i.e. normal logging)
		/// <summary>
		/// Formats outside the lock (a null format becomes &lt;BREAK&gt;), then, under s_Lock,
		/// either buffers the message or hands it to IsLogAccepted. Before Initialize at most
		/// StartupMessageQueueSize (40) messages are kept, and later ones are dropped without being
		/// counted. After Initialize, isEnabled plays no part and each rejection increments
		/// LogMessagesRejected.
		/// </summary>
		private static void HandleLogMessage( LogMessageHandler handler, bool isEnabled, LogLevel level, string formattedMessageWithArgs, params object[] args )
		{
			if ( DisableAllLogging )
				return;
			if (EnableAllDebugMessages)
				isEnabled = true;
			string s = formattedMessageWithArgs != null ? GetFormattedMessage( formattedMessageWithArgs, args ) : "<BREAK>";
 
			lock (s_Lock)
			{
				if (!IsInitialized)
				{
					if (s_MessagesAtStartup == null)
						s_MessagesAtStartup = new List<LogMessage>( StartupMessageQueueSize );
					if( s_MessagesAtStartup.Count < StartupMessageQueueSize)
						s_MessagesAtStartup.Add( new LogMessage( level, isEnabled, s ) );
				}
				else
				{
					bool accepted = IsLogAccepted( level, ref s );
					if ( !accepted )
						LogMessagesRejected++;
				}
			}


		}
		public static bool IsFileWritingAllowed
		{
			get;
			private set;
		}
        /// <summary>
        /// Conditional(DEBUG) removes calls from callers built without DEBUG, so their arguments
        /// are not evaluated either.
        /// </summary>
        [System.Diagnostics.Conditional( "DEBUG" )]
        public static void Assert( bool mustBeTrue, string formattedMessageWithArgs, params object[] args  )
        {
            if ( mustBeTrue )
                return;
            Error( "<Failed Assertion!>" + formattedMessageWithArgs, args );
        }
        [System.Diagnostics.Conditional( "DEBUG" )]
        public static void AssertNotNull( object mustNotBeNull, string objectName )
        {
            if ( mustNotBeNull != null )
                return;
            Error( "<Failed Not-Null Assertion!>:" + objectName );
        }
		public static event Action<LogMessage> MessageLogged;
		//************** Interface methods -- for logging only ***************
		public static void Verbose( string formattedMessageWithArgs, params object[] args )
		{
			// Verbose lines are written only when Verbosity itself is Verbose, since IsLogAccepted
			// rejects any level above Verbosity.
			if( Verbosity < LogLevel.Verbose && ForceVerbosity < LogLevel.Verbose )
				return;
			// Verbose calls the debug message handler because it is a temporary calls!!
			HandleLogMessage( DebugMessageHandler, true, LogLevel.Verbose, formattedMessageWithArgs, args );
		}
		public static void Debug( string formattedMessageWithArgs, params object[] args )
		{
			Debug( true, formattedMessageWithArgs, args );

		}
		public static void Debug( bool isEnabled, string formattedMessageWithArgs, params object[] args )
		{
			if (Verbosity < LogLevel.Debug && ForceVerbosity < LogLevel.Debug )
				return;
			HandleLogMessage( DebugMessageHandler, isEnabled,  LogLevel.Debug, formattedMessageWithArgs, args );
		}
		//************** Interface methods -- for logging only ***************
		public static void TempEvent(string formattedMessageWithArgs, params object[] args)
		{
			Event( formattedMessageWithArgs, args );
		}
		public static void MajorEvent(string formattedMessageWithArgs, params object[] args)
		{
			// The banner is wrapped around the format string itself, so {n} placeholders still
			// line up with args.
			Info( true, "<<<=============== " + formattedMessageWithArgs + " ==================>>>", args );
		}
		public static void Event( string formattedMessageWithArgs, params object[] args )
		{
			Info( true, "<------------------ " + formattedMessageWithArgs + " --------------------->", args);
		}
		//************** Interface methods -- for logging only ***************
		public static void Info( string formattedMessageWithArgs, params object[] args )
		{
			Info( true, formattedMessageWithArgs, args );
		}
		public static void Info( bool isEnabled, string formattedMessageWithArgs, params object[] args )
		{
			if( Verbosity < LogLevel.Info && ForceVerbosity < LogLevel.Info)
				return;
			HandleLogMessage( InfoMessageHandler, isEnabled,  LogLevel.Info, formattedMessageWithArgs, args );
		}
		//************** Interface methods -- for logging only ***************
		private static Dictionary<string, int> _uniqueWarnings = new Dictionary<string, int>();
		public static bool WarnLimited( String formattedMessageWithArgs, params object[] args )
		{
			int repeatCount;
			// Trace: calls one to four store counts 1 to 4 and log; the fifth finds 4, which is
			// above 3, and returns false, so each format string logs at most four times.
			if (_uniqueWarnings.TryGetValue( formattedMessageWithArgs, out repeatCount ))
			{
				if ( repeatCount > 3 )
					return false;
				repeatCount++;
			}
			else
			{
				repeatCount = 1;
			}
			_uniqueWarnings[formattedMessageWithArgs] = repeatCount;
			Warn( true, formattedMessageWithArgs, args );
			return true;
		}
		/// <summary>
		/// As above, but a given format string is logged at most maxCount times.
		/// </summary>
		public static bool WarnLimited( int maxCount, String formattedMessageWithArgs, params object[] args )
		{
			int repeatCount;
			// A missing key leaves repeatCount at 0, so maxCount 2 logs on the first two calls
			// only, and a maxCount of 0 or less never logs.
			_uniqueWarnings.TryGetValue( formattedMessageWithArgs, out repeatCount );
			if ( repeatCount >= maxCount )
				return false;
			_uniqueWarnings[formattedMessageWithArgs] = repeatCount + 1;
			Warn( true, formattedMessageWithArgs, args );
			return true;
		}
		public static void Warn( string formattedMessageWithArgs, params object[] args )
		{
			Warn( true, formattedMessageWithArgs, args );
		}
		public static void Warn( bool isEnabled, string formattedMessageWithArgs, params object[] args )
		{
			HandleLogMessage( WarningMessageHandler, isEnabled,  LogLevel.Warning, formattedMessageWithArgs, args );
		}
		//************** Interface methods -- for logging only ***************
		private static Dictionary<string, int> _uniqueErrors = new Dictionary<string, int>();
		/// <summary>
		/// At most three logs per format string, the third marked &lt;#FINAL#&gt;; later calls are
		/// dropped. Returns whether the message was logged.
		/// </summary>
		public static bool ErrorLimited( string formattedMessageWithArgs, params object[] args )
		{
			int repeatCount;
			if ( _uniqueErrors.TryGetValue( formattedMessageWithArgs, out repeatCount ) )
			{
				repeatCount++;
				// A rejected call returns before storing, so the stored count stays at 3.
				if ( repeatCount > 3 )
					return false;
			}
			else
			{
				repeatCount = 1;
			}
			_uniqueErrors[formattedMessageWithArgs] = repeatCount;
			if ( repeatCount == 3 )
			{
				Error( "<#FINAL#>" + formattedMessageWithArgs, args );
			}
			else
			{
				Error( formattedMessageWithArgs, args );
			}
			return true;
		}
		public static void Error( string formattedMessageWithArgs, params object[] args )
		{
			HandleLogMessage( ErrorMessageHandler, true , LogLevel.Error, formattedMessageWithArgs, args );
		}
		public static void Critical( string formattedMessageWithArgs, params object[] args )
		{
			HandleLogMessage( ErrorMessageHandler, true, LogLevel.Critical, formattedMessageWithArgs, args );
		}
		public static void Break()
		{
			Break( null );
		}
		public static void Break( string formattedMessageWithArgs, params object[] args )
		{
			HandleLogMessage( BreakMessageHandler, true, LogLevel.Error, formattedMessageWithArgs, args );
		}
		/// <summary>
		/// Returns false without writing when the level is above Verbosity, when the message lacks
		/// InclusionFilter, or when it contains ExclusionFilter. Accepted Error and Critical lines
		/// (levels 1 and 0) are followed by a stack-trace line, and a failure writing it is
		/// ignored.
		/// </summary>
		private static bool IsLogAccepted( LogLevel level, ref string message )
		{
			if ( level > Verbosity )
				return false;
			if ( InclusionFilter != null && !message.Contains( InclusionFilter ) )
				return false;
			if ( ExclusionFilter != null && message.Contains( ExclusionFilter ) )
				return false;
			if ( GetLogPrefix != null )
			{
				string prefix = GetLogPrefix();
				if ( prefix != null )
					message = "[ " + prefix + "] - " + message;
			}
			WriteLineToLogFile( level, message );
			OnLineLogged( level, message );
			if ( level <= LogLevel.Error )
			{
				try
				{
					WriteLineToLogFile( level, "<<STACK TRACE>>" + Environment.StackTrace + Environment.NewLine );
				} catch
				{
				}
			}
			return true;
		}
        //************** Interface methods -- for logging only ***************
		private static LogLevel s_LastLogLevelWrittenToLogFile = LogLevel.Critical; // used to compress streams of identical message sequences
		private static string s_LastMessageWrittenToLogFile = "_bogus_message_";    // uses to compress identical message sequences
		private static string s_DuplicateMessageFirstTimeStamp = "[bogus_time]";
		private static int s_DuplicateLines = 0;
		private static int s_TimeToReportDuplicateLines = 0;
		private static int s_BytesWritten = 0;
		/// <summary>
		/// Uses application time in milliseconds. Up to 120000 it prints seconds, e.g. 61250 gives
		/// [61.250 sec]; beyond that it adds minutes, e.g. 125500 gives [2:5.500 sec]. The
		/// remainder is not padded, so 61050 prints [61.50 sec].
		/// </summary>
		public static string GetTimeStamp( )
		{
			try
			{
				Time now = Log.TimeNow;
				string output;
				string bar = "]";
				if (now.Milliseconds > 120000)
				{
					long minutes = now.Milliseconds / 60000;
					long remains = now.Milliseconds - (minutes * 60000);
					long seconds = remains / 1000;
					remains -= (seconds * 1000);
					output = "[" + minutes + ":" + seconds + "." + remains + " sec" + bar;
				}
				else
				{
					long seconds = now.Milliseconds / 1000;
					long remains = now.Milliseconds - (seconds * 1000);
					output = "[" + seconds + "." + remains + " sec" + bar;
				}
				return output;
			} catch ( Exception e )
			{
				return "[Time-EXCEPTION:' " + e.Message + "']";
			}
		}

		private static bool s_LogsWrittenSinceLastFlush = false;
		private static Time s_TimeForNextAutoFlush = Time.Null;
        /// <summary>
        /// Refreshes the shared application clock on every read, so each timestamp reflects the
        /// moment of the call.
        /// </summary>
        public static Time TimeNow
        {
            get
            {
			Time.UpdateApplicationTime();
            return Time.ApplicationTime;
            }
        }

		/// <summary>
		/// Needs to be called regularly: a line written without an immediate flush reaches disk
		/// here once the two-second window set by Flush has passed.
		/// </summary>
		public static void Update()
		{
			// Automatically flush the file periodically... so debugging data gets seen at some point after the splat...
			if (s_LogsWrittenSinceLastFlush == true && TimeNow > s_TimeForNextAutoFlush)
				Flush();

		}
		public static void Flush()
		{
			try
			{
				if (s_LogWriter != null)
				{
					// Schedules the next automatic flush two seconds from now.
					s_TimeForNextAutoFlush = Time.FromMilliseconds( Log.TimeNow.Milliseconds + 2000L );
					s_LogWriter.Flush( );
					s_LogsWrittenSinceLastFlush = false;
				}
			} catch
			{
			}
		}

		/// <summary>
		/// Collapses runs of lines with the same message and level. Trace A, A, A, B: the first A
		/// is written; the second only opens a 2000 ms window; the third is suppressed inside it. B
		/// then first writes &lt;#REPEATS=2&gt; with the first A's timestamp and text, and then B
		/// itself. A run still going when the window ends writes the summary, resets the count and
		/// writes the message again.
		/// </summary>
		private static void WriteLineToLogFile( LogLevel level, string message )
		{
			if (message == null || s_LogWriter == null)
				return;

			///////////////////////////////////////////////////////////////////
			//
			// Compress large sequences of identical messages in a row....
			//
			string timeStamp = GetTimeStamp( );
			try
			{
				if ( message == s_LastMessageWrittenToLogFile && level == s_LastLogLevelWrittenToLogFile )
				{
					s_DuplicateLines++;
					if ( s_DuplicateLines == 1 ) // first duplicate
					{
						s_TimeToReportDuplicateLines = Environment.TickCount + 2000;
						return;
					}
					else
					{
						if ( Environment.TickCount < s_TimeToReportDuplicateLines )
							return; // only record periodically in the log
					}

				}

				if ( s_DuplicateLines > 0 )
				{
					if ( s_DuplicateLines == 1 )
					{
						_WriteLineToLogFile( s_LastLogLevelWrittenToLogFile, timeStamp, s_LastMessageWrittenToLogFile );
					}
					else
					{
						// The next message should overwrite the "last message"
						// with a count of the number of repeats...
						string s = "<#REPEATS=" + s_DuplicateLines + ">" + s_DuplicateMessageFirstTimeStamp + s_LastMessageWrittenToLogFile;
						_WriteLineToLogFile( s_LastLogLevelWrittenToLogFile, timeStamp, s );
					}
				}
				// When reached from HandleLogMessage, s_Lock is already held, which keeps these
				// shared fields consistent between threads.
				s_DuplicateLines = 0;
				s_LastMessageWrittenToLogFile = message;
				s_LastLogLevelWrittenToLogFile = level;
				s_DuplicateMessageFirstTimeStamp = timeStamp;
				//
				//
				//////////////////////////////////////////////////

				_WriteLineToLogFile( level, timeStamp, message );
			} catch
			{
				try
				{
					_WriteLineToLogFile( level, timeStamp, "<WriteLineToLogFile()-ERROR>" + message );
				} catch
				{
				}
			}



		}
		/// <summary>
		/// Appends one line as [level] timestamp message. Error and Critical lines, or any line
		/// while IsAlwaysFlushing, flush at once; others wait for Update or the next such flush.
		/// Monitor locks are reentrant, so taking s_Lock again while a caller holds it does not
		/// block.
		/// </summary>
		private static void _WriteLineToLogFile( LogLevel level, string timeStamp, string message )
		{
			if ( s_BytesWritten >= MaxBytesNormal )
				return;
			lock ( s_Lock )
			{
				if (s_LogWriter != null)
				{
					lock ( s_LogWriter )
					{
						string output = "[" + level + "] " +timeStamp + message;
						s_LogWriter.WriteLine( output );
						s_BytesWritten += output.Length;

						if ( level <= LogLevel.Error || IsAlwaysFlushing)
							Flush();
						else
							s_LogsWrittenSinceLastFlush = true;
					}
				}
			}
		}
		public static string LogFileName = null;
		private static StreamWriter s_LogWriter = null;
		private static int s_StartTicks = 0;
		private static List<Thread> s_Threads = new List<Thread>();
		private static Thread s_LastThread = null;
		/// <summary>
		/// Adds a &lt;&lt;Thread#index:name&gt;&gt; tag only when the calling thread differs from
		/// the previous caller, so consecutive lines from one thread carry no tag. A bad format
		/// string does not throw: the result carries the error text, the raw format, the argument
		/// count and the exception.
		/// </summary>
		private static string GetFormattedMessage( string formattedMessageWithArgs, params object[] args )
		{
			string threadStr = "";
			Thread thread = Thread.CurrentThread;
			lock ( s_Lock )
			{
			if ( thread != s_LastThread )
			{
				// find thread
				int threadIndex = GetThreadIndex( thread ); // for now we only print 1st based indexes based on order they first log a message...
				threadStr = "<<Thread#" + threadIndex + ":" + thread.Name + ">>";
            }
			s_LastThread = thread;
			}
			try
			{
				string output = threadStr + string.Format( formattedMessageWithArgs, args );
				return output;
			}
			catch (Exception fe)
			{
				string str = threadStr + "<formatError='" + fe.Message + "'> " + formattedMessageWithArgs + "[" + args.Length + "]" +Environment.NewLine + fe.ToString() ;
				return str;
			}
		}
		//
		// If the platform is not unitys webplayer, or unity desktop, then unitydebug must be on..no eventhandlers working..
		public static bool IsUnityAccessible = false; 
		/// <summary>
		/// Substring filters applied by IsLogAccepted; null turns each filter off.
		/// </summary>
		static string InclusionFilter = null;
		static string ExclusionFilter = null;
		public static string GetPlatformIndicator()
		{
			// Lines can be marked with <Win> unless the Unity flag is set.
			string pre = IsUnityAccessible ? "" : "<Win> ";
			return pre;
		}
	
		/// <summary>
		/// Needs LogFileName to have been set by _CreateLogFile; while it is still null,
		/// Path.GetFullPath throws.
		/// </summary>
		public static string FilePath
		{
			get 
			{ 
				return System.IO.Path.GetFullPath( LogFileName ); 
			}
		}

		private static int s_NextDebugHandle = -1;
		private static Dictionary<object, int> s_DebugHandles = new Dictionary<object, int>( 256 );
		/// <summary>
		/// Seeds the counter once from Environment.TickCount, made non-negative and reduced below
		/// 1,000,000 (e.g. -1234567 gives 234567), then hands out consecutive numbers.
		/// Dictionary.Add throws if obj already has a handle; GetDebugHandle looks it up before
		/// calling here.
		/// </summary>
		public static int AssignNextDebugHandle( object obj )
		{
			if (s_NextDebugHandle == -1)
			{
				s_NextDebugHandle = Environment.TickCount;
				if (s_NextDebugHandle < 0)
					s_NextDebugHandle *= -1;
				s_NextDebugHandle %= 1000000;
			}
			int handle = s_NextDebugHandle++;
			s_DebugHandles.Add( obj, handle );
			if ( Verbosity >= LogLevel.Verbose )
			{
				Debug( "AssignNextDebugHandle() = {0}, for object: {1}", handle, obj );
			}
			return handle;

		}
		/// <summary>
		/// Returns the existing handle or assigns a new one; objects are matched by their Equals
		/// and GetHashCode.
		/// </summary>
		public static int GetDebugHandle( object obj )
		{
			if (s_DebugHandles == null)
				s_DebugHandles = new Dictionary<object, int>( );
			int handle;
			if ( ! s_DebugHandles.TryGetValue( obj, out handle ))
			{
				handle = AssignNextDebugHandle( obj );
			}
			return handle;

		}
		public static string GetDebugHandleSuffix( object obj )
		{
			int handle = GetDebugHandle( obj );
			string output = "<#" + handle + ">";
			return output;
		}
		/// <summary>
		/// Formats as &lt;TypeName#handle&gt;; a null object gives &lt;nullObj&gt; without
		/// assigning a handle.
		/// </summary>
		public static string GetDebugHandleTypePrefix( object obj )
		{
			if (obj == null)
				return "<nullObj>";
			int handle = GetDebugHandle( obj );
			string className = obj.GetType().Name;
			string output = "<" + className + "#" + handle + ">";
			return output;
		}

	}
}
