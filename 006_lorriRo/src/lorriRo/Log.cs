/*
 * Routes every log call through one static pipeline: level-specific entry points format the text,
 * tag it with a thread marker, and either queue it (before Initialize) or filter it and write it
 * to a timestamped text file. Initialize must run once to create the file and replay up to
 * StartupMessageQueueSize queued messages, after which writes go straight to disk. Repeated-line
 * counters, a character cap and a flush timer are shared state guarded by s_Lock. Update should be
 * called regularly so buffered lower-level lines get flushed. Debug handles give objects stable
 * numeric tags for log text.
 */
namespace lorriRo {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class Log {
        protected static Func<string> GetLogPrefix;
        public static readonly bool DisableAllLogging = false;
        public static bool EnableAllDebugMessages = false;
        public static LogLevel Verbosity = LogLevel.Info;
        public static LogLevel ConsoleVerbosity = LogLevel.Info;
        public static bool ConsoleReceivesAllEnabled = false;
        public static LogLevel ForceVerbosity = LogLevel.Info;
        public static bool AlwaysFlush = false;
        public static bool IsRunningInWebPlayer = false;
        /// <summary>
        /// Pairs a file path with its last-write time so the pruning code can sort log files by
        /// age.
        /// </summary>
        private struct FileEntry : IComparable<FileEntry> {
            public long Ticks;
            public string Filename;
            public override string ToString() {
                return "File '" + this.Filename + "'[" + new DateTime(this.Ticks) + "]";
            }
            /// <summary>
            /// Orders by Ticks ascending, so a sorted list runs from oldest to newest file.
            /// </summary>
            int IComparable<FileEntry>.CompareTo(FileEntry other) {
                return other.Ticks > this.Ticks ? -1 : (other.Ticks < this.Ticks ? 1 : 0);
            }
        }
        public enum LogLevel {
            Critical = 0,
            Error = 1,
            Warning = 2,
            Info = 3,
            Debug = 4,
            Verbose = 5,
        }
        public delegate void LogMessageHandler(string message);

        /// <summary>
        /// Stays -1 unless Initialize finds queued messages, in which case it holds how many there
        /// were.
        /// </summary>
        public static int EarlyMessageCount = -1;
        /// <summary>
        /// The folder path ends in a backslash because file names are appended to it by plain
        /// concatenation.
        /// </summary>
        public static readonly string LogFolderPath = Constants.UserDir + "#Logs\\";

        public struct LogMessage {
            public LogLevel LogLevel;
            public string Message;
            public bool IsEnabled;

            /// <summary>
            /// Error and Critical messages (levels 0 and 1) are always marked enabled, whatever
            /// isEnabled says.
            /// </summary>
            public LogMessage(LogLevel level, bool isEnabled, string message)
                : this(level, message) {
                this.IsEnabled = isEnabled || level <= LogLevel.Error;
            }

            public LogMessage(LogLevel level, string message) {
                this.LogLevel = level;
                this.Message = message;
                this.IsEnabled = true;
            }
        }

        /// <summary>
        /// Created lazily by the first message logged before Initialize, then set back to null once
        /// Initialize has replayed it.
        /// </summary>
        protected static List<LogMessage> s_MessagesAtStartup = null;
        /// <summary>
        /// Messages beyond this count that arrive before Initialize are dropped without a trace.
        /// </summary>
        public static int StartupMessageQueueSize = 40;
        public static int LogMessagesRejected = 0;
        /// <summary>
        /// Taken both when queueing or filtering a message and again inside _WriteLineToLogFile;
        /// Monitor locks are re-entrant, so the nested acquisition on the same thread does not
        /// deadlock.
        /// </summary>
        private static Object s_Lock = new Object();
        public static event Action<Log.LogMessage> MessageLogged;
        protected static LogMessageHandler DebugMessageHandler;
        protected static LogMessageHandler InfoMessageHandler;
        protected static LogMessageHandler WarningMessageHandler;
        protected static LogMessageHandler ErrorMessageHandler;
        protected static LogMessageHandler BreakMessageHandler;
        public static string LogFileName;
        private static StreamWriter s_LogWriter;
        private static int s_StartTicks;
        public static bool IsUnityAccessible = false;

        public static bool IsInitialized { get; private set; }

        public static bool IsFileWritingAllowed { get; private set; }

        /// <summary>
        /// A second call only logs a warning. Messages sent before the first call sit in
        /// s_MessagesAtStartup and are written here.
        /// </summary>
        public static void Initialize() {
            if (IsInitialized) {
                Warn("Log.OnInitialized() - Attempted Initialization more than once.");
                return;
            }
            // Set before the replay below so that the replayed Warn, Debug and Error calls go
            // straight to the file instead of being queued again.
            IsInitialized = true;
            if (DisableAllLogging)
                return;
            _CreateLogFile();
            if (s_MessagesAtStartup != null && s_MessagesAtStartup.Count > 0) {
                EarlyMessageCount = s_MessagesAtStartup.Count;
                var _anyEnabled = false;
                foreach (var msg in s_MessagesAtStartup)
                    _anyEnabled |= msg.IsEnabled;
                // The banner is enabled only if at least one queued message was enabled, so a
                // queue of disabled messages gets a disabled banner.
                Warn(_anyEnabled, "====== START ====== Log.OnInitialized() - called with messages in queue: {0}", s_MessagesAtStartup.Count);
                foreach (var msg in s_MessagesAtStartup)
                    switch (msg.LogLevel) {
                        case LogLevel.Error:
                            Error(msg.Message);
                            break;
                        case LogLevel.Warning:
                            Warn(msg.IsEnabled, msg.Message);
                            break;
                        case LogLevel.Info:
                            Debug(msg.IsEnabled, msg.Message);
                            break;
                        case LogLevel.Debug:
                            Debug(msg.IsEnabled, msg.Message);
                            break;
                        default:
                            Error(msg.Message);
                            break;
                    }
                // Clearing and nulling the queue means any later message takes the
                // post-initialization path in HandleLogMessage.
                s_MessagesAtStartup.Clear();
                s_MessagesAtStartup = null;
                Warn(_anyEnabled, "======= END ======= Log.OnInitialized() - called with messages in the queue");
            }
        }

        /// <summary>
        /// The date and time parts are not zero-padded, so a month of 3 appears as "3" and not
        /// "03"; milliseconds keep two calls in the same second from colliding.
        /// </summary>
        public static string GetTimeStampedFilename(string prefix) {
            DateTime _now = DateTime.Now;
            return prefix + "_" + _now.Year + "_" + _now.Month + "_" + _now.Day + "-" + _now.Hour + "." + _now.Minute + "." + _now.Second + "." + _now.Millisecond + ".txt";
        }

        private static void _EliminateExcessLogFiles() {
            EliminateExcessLogFiles(LogFolderPath, "*.txt", 20, 10);
        }

        /// <summary>
        /// Prunes only once the match count reaches maxFileCount, then deletes the oldest until
        /// minFileCount remain. With 25 files, max 20 and min 10, the 15 oldest go; with 19 files
        /// nothing is deleted. Every failure is swallowed.
        /// </summary>
        public static void EliminateExcessLogFiles(string folderPath, string filematch, int maxFileCount, int minFileCount) {
            string[] _files = null;
            try {
                // A missing folder makes GetFiles throw; _files then stays null and the method
                // does nothing.
                _files = Directory.GetFiles(folderPath, filematch);
            }
            catch {
            }
            List<string> _matchingFiles = null;
            try {
                if (_files != null && _files.Length >= maxFileCount) {
                    var _entries = new List<FileEntry>(_files.Length);
                    for (int _i = 0; _i < _files.Length; _i++) {
                        var _file = _files[_i];
                        // If the returned name does not exist as given, it is retried with the
                        // folder prefix, and skipped if that also fails.
                        if (!File.Exists(_file)) {
                            _file = folderPath + _file;
                            if (!File.Exists(_file))
                                continue;
                        }
                        System.IO.FileInfo _fileInfo = new System.IO.FileInfo(_file);
                        DateTime _lastWriteTime = _fileInfo.LastWriteTime;
                        FileEntry _entry = new FileEntry() { Filename = _file, Ticks = _lastWriteTime.Ticks };
                        _entries.Add(_entry);
                    }
                    _entries.Sort(); // sorts oldest to newest
                    // Sorting first means indexes 0 to _numToDelete-1 are the oldest entries.
                    int _numToDelete = _entries.Count - minFileCount;
                    _matchingFiles = new List<string>(_numToDelete);
                    for (int _i = 0; _i < _numToDelete; _i++) {
                        var _entry = _entries[_i];
                        _matchingFiles.Add(_entry.Filename);
                    }
                }
            } catch {
                // If building the age-sorted list fails, every matched file is marked for deletion
                // instead.
                _matchingFiles = new List<string>(_files);
            }
            try {
                if (_matchingFiles != null) {
                    for (int _i = 0; _i < _matchingFiles.Count; _i++) {
                        var _file = _matchingFiles[_i];
                        if (!File.Exists(_file))
                            _file = folderPath + _file;
                        if (File.Exists(_file))
                            try {
                                File.Delete(_file);
                            } catch {
                            }
                    }
                }
            } catch { }
        }


        /// <summary>
        /// Opens the session's log file and writes its header. On any failure the writer stays
        /// null, which makes every later write a silent no-op.
        /// </summary>
        private static void _CreateLogFile() {
            if (IsRunningInWebPlayer) {
                IsFileWritingAllowed = false;
                return;
            }
            // A second call adds a warning line to the already open file and keeps it.
            if (s_LogWriter != null) {
                WriteLineToLogFile(LogLevel.Warning, "_CreateLogFile() called more than once");
                return;
            }
            s_StartTicks = Environment.TickCount;
            try {
                // Pruning runs before the new file is created, so the new file is never among the
                // deleted ones.
                _EliminateExcessLogFiles();
                string _fileName = Path.GetFileName(Process.GetRunningFilename());
                LogFileName = LogFolderPath + GetTimeStampedFilename("log");
                if (!Directory.Exists(LogFolderPath))
                    Directory.CreateDirectory(LogFolderPath);
                // If a file with the same name exists and cannot be deleted, the tick count is
                // inserted before ".txt" to get a fresh name.
                if (File.Exists(LogFileName))
                    try {
                        File.Delete(LogFileName);
                    } catch {
                        LogFileName = LogFileName.Replace(".txt", Environment.TickCount + ".txt");
                    }
                s_LogWriter = new StreamWriter(LogFileName, false);
                // write header 
                string _rev = null;
                try {
                    // The header revision is the first line of softwareversion.txt that is not
                    // blank; if the file cannot be read, "ERR" is used.
                    TextReader _t = File.OpenText(Path.Combine(Constants.AppDir, "softwareversion.txt"));
                    do {
                        _rev = _t.ReadLine();
                    } while (string.IsNullOrEmpty(_rev.Trim()));
                    _t.Close();
                } catch (Exception _ex) {
                    _rev = "ERR";
                }
                s_LogWriter.WriteLine("lorriRo - Application Debug Log, App Rev: " + _rev);
                s_LogWriter.Flush();
                IsFileWritingAllowed = true;
            } catch { // this can fail sometimes, no big deal we'll log into /dev/null
                // Clearing the writer here is what lets WriteLineToLogFile bail out early for the
                // rest of the run.
                IsFileWritingAllowed = false;
                s_LogWriter = null;
            }
        }

        /// <summary>
        /// After this the writer is null, so later log calls pass the filters but write nothing.
        /// </summary>
        public static void OnShutdown() {
            if (s_LogWriter != null) {
                s_LogWriter.WriteLine("SHUTTING DOWN LOG");
                s_LogWriter.Flush();
                s_LogWriter.Close();
                s_LogWriter = null;
            }
        }

        /// <summary>
        /// Runs after the field initializers, so these values win: Verbosity, ConsoleVerbosity and
        /// ForceVerbosity all end up at Debug, every message counts as enabled, and every line is
        /// flushed.
        /// </summary>
        static Log() {
            DisableAllLogging = false;
            AlwaysFlush = true;
            EnableAllDebugMessages = true;
            Log.Verbosity = LogLevel.Debug;
            Log.ConsoleVerbosity = LogLevel.Debug;
            Log.ConsoleReceivesAllEnabled = true;
            Log.ForceVerbosity = LogLevel.Debug;
            AlwaysFlush = true;
            Log.DisableAllLogging = false;
        }

        /// <summary>
        /// Common path for all levels. The text is formatted before the lock; under the lock it is
        /// queued if Initialize has not run, otherwise it is filtered and written, and rejections
        /// are counted in LogMessagesRejected.
        /// </summary>
        private static void HandleLogMessage(LogMessageHandler handler, bool isEnabled, LogLevel level, string formattedMessageWithArgs, params object[] args) {
            if (DisableAllLogging)
                return;
            // With EnableAllDebugMessages on, the caller's isEnabled flag is overridden for both
            // queueing and console checks.
            if (EnableAllDebugMessages)
                isEnabled = true;
            // A null format string becomes the literal "<BREAK>", which is how Break() marks a
            // spot without formatting.
            string _message = formattedMessageWithArgs == null ? "<BREAK>" : GetFormattedMessage(formattedMessageWithArgs, args);

            bool _consoleAccepts = ConsoleReceivesAllEnabled ? isEnabled : ConsoleVerbosity <= level;
            lock (s_Lock) {
                if (!IsInitialized) {
                    if (s_MessagesAtStartup == null)
                        s_MessagesAtStartup = new List<LogMessage>(StartupMessageQueueSize);
                    // The queue stops growing at StartupMessageQueueSize; later early messages are
                    // discarded without being counted as rejected.
                    if (s_MessagesAtStartup.Count < StartupMessageQueueSize)
                        s_MessagesAtStartup.Add(new LogMessage(level, isEnabled, _message));
                } else if (!IsLogAccepted(level, ref _message)) {
                    LogMessagesRejected++;
                }
            }
        }

        /// <summary>
        /// Returns false for a level above Verbosity or a message failing the inclusion or
        /// exclusion substring filters; otherwise writes it and returns true. The message is passed
        /// by ref so the caller sees the prefixed text.
        /// </summary>
        private static bool IsLogAccepted(LogLevel level, ref string message) {
            // Levels grow more detailed as the number rises, so with Verbosity at Debug (4) a
            // Verbose (5) message is refused here.
            if (level > Verbosity)
                return false;
            else if (InclusionFilter != null && message.Contains(InclusionFilter) != true)
                return false;
            else if (ExclusionFilter != null && message.Contains(ExclusionFilter) == true)
                return false;
            // A prefix from GetLogPrefix is wrapped as "[ prefix] - " in front of the message; a
            // null prefix leaves the text unchanged.
            if (GetLogPrefix != null) {
                string prefix = GetLogPrefix();
                if (prefix != null)
                    message = "[ " + prefix + "] - " + message;
                WriteLineToLogFile(level, message);
            } else {
                WriteLineToLogFile(level, message);
            }
            // For Critical and Error an exception is thrown and caught at once so its StackTrace
            // text can be written as an extra line.
            if (level == LogLevel.Critical || level == LogLevel.Error) {
                try {
                    throw new Exception("Log.Error() - called.  Getting Stack Trace.");
                } catch (Exception _ex) {
                    WriteLineToLogFile(level, "<<STACK TRACE>>" + _ex.StackTrace + Environment.NewLine);
                }
            }
            return true;
        }

        private static string InclusionFilter = null;
        private static string ExclusionFilter = null;
        /// <summary>
        /// Marked Conditional, so calls, including evaluation of their arguments, vanish from
        /// callers built without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Assert(bool mustBeTrue, string formattedMessageWithArgs, params object[] args) {
            if (mustBeTrue) return;
            Error("<Failed Assertion!>" + formattedMessageWithArgs, args);
        }
        [Conditional("DEBUG")]
        public static void AssertNotNull(object mustNotBeNull, string objectName) {
            if (mustNotBeNull != null) return;
            Error("<Failed Not-Null Assertion!>:" + objectName);
        }

        private static Dictionary<string, int> _uniqueWarnings = new Dictionary<string, int>();
        private static Dictionary<string, int> _uniqueErrors = new Dictionary<string, int>();
        private static LogLevel s_LastLogLevelWrittenToLogFile = LogLevel.Critical;
        private static string s_LastMessageWrittenToLogFile = "_bogus_message_";
        private static string s_DuplicateMessageFirstTimeStamp = "[bogus_time]";
        private static int s_DuplicateLines = 0;
        private static int s_TimeToReportDuplicateLines = 0;
        private static int s_BytesWritten = 0;
        private static bool s_LogsWrittenSinceLastFlush = false;
        private static Time s_TimeForNextAutoFlush;

        /// <summary>
        /// Verbose - Use this msg type to output verbose logging records for debugging time critical issues such as UI handling or other minor events.  
        /// This message type is not output by default in builds of the game application, Verbose logger calls that fail to output to the logs will not affect the performance of the running game.
        /// </summary>
        public static void Verbose(string formattedMessageWithArgs, params object[] args) {
            // Both Verbosity and ForceVerbosity must be below Verbose to skip; under the static
            // constructor's Debug settings this check returns early.
            if (Verbosity < LogLevel.Verbose && ForceVerbosity < LogLevel.Verbose)
                return;
            HandleLogMessage(DebugMessageHandler, true, LogLevel.Verbose, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Debug - Use this message type to output deep debugging logging records for game development.  
        /// This message type is not output by default in builds of the game application, debug logger calls that fail to output to the log will not affect the performance of running game.
        /// </summary>
        public static void Debug(string formattedMessageWithArgs, params object[] args) {
            Debug(true, formattedMessageWithArgs, args);
        }
        /// <summary>
        /// Returning before HandleLogMessage avoids the cost of formatting when neither Verbosity
        /// nor ForceVerbosity reaches Debug.
        /// </summary>
        public static void Debug(bool isEnabled, string formattedMessageWithArgs, params object[] args) {
            if (Verbosity < LogLevel.Debug && ForceVerbosity < LogLevel.Debug)
                return;
            HandleLogMessage(DebugMessageHandler, isEnabled, LogLevel.Debug, formattedMessageWithArgs, args);
        }

        public static void TempEvent(string formattedMessageWithArgs, params object[] args) {
            Event(formattedMessageWithArgs, args);
        }

        /// <summary>
        /// The banner is wrapped around the format string before formatting, so placeholders inside
        /// it still work.
        /// </summary>
        public static void MajorEvent(string formattedMessageWithArgs, params object[] args) {
            Info(true, "<<<=============== " + formattedMessageWithArgs + " ==================>>>", args);
        }
        public static void Event(string formattedMessageWithArgs, params object[] args) {
            Info(true, "<------------------ " + formattedMessageWithArgs + " --------------------->", args);
        }
        public static void Info(string formattedMessageWithArgs, params object[] args) {
            Info(true, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Info - Use this message type to output general informational logging records that are meant mainly for informational purposes for tiered development teams or users.  
        /// This message type is output by default in builds of the game application, info logger calls that fail to output to the log will not affect the performance of running game.
        /// </summary>
        public static void Info(bool isEnabled, string formattedMessageWithArgs, params object[] args) {
            if (Verbosity < LogLevel.Info && ForceVerbosity < LogLevel.Info)
                return;
            HandleLogMessage(InfoMessageHandler, isEnabled, LogLevel.Info, formattedMessageWithArgs, args);
        }
        /// <summary>
        /// Warn - Use this message type to output internal warning logging records that are meant for tiered development teams.  
        /// This message type is output by default in builds of the game application.  Warn logger calls that fail to output to log will not affect the performance of running game:
        /// </summary>
        public static void WarnLimited(string formattedMessageWithArgs, params object[] args) {
            // Counts by format string, not formatted text. Traced: calls one to four store counts
            // 1 to 4 and log; from the fifth call on the stored 4 is above 3 and the call returns,
            // so each distinct format string is logged at most four times.
            int _count;
            if (_uniqueWarnings.TryGetValue(formattedMessageWithArgs, out _count)) {
                if (_count > 3)
                    return;
                else
                    _count = _count + 1;
            } else {
                _count = 1;
            }
            _uniqueWarnings[formattedMessageWithArgs] = _count;
            Warn(true, formattedMessageWithArgs, args);
        }
        public static void Warn(string formattedMessageWithArgs, params object[] args) {
            Warn(true, formattedMessageWithArgs, args);
        }
        public static void Warn(bool isEnabled, string formattedMessageWithArgs, params object[] args) {
            HandleLogMessage(WarningMessageHandler, isEnabled, LogLevel.Warning, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// The count is bumped before the test and only stored when it passes, so calls one, two
        /// and three log, the third with a "&lt;#FINAL#&gt;" tag, and every later call sees 4 and
        /// returns.
        /// </summary>
        public static void ErrorLimited(string formattedMessageWithArgs, params object[] args) {
            int _count;
            if (_uniqueErrors.TryGetValue(formattedMessageWithArgs, out _count)) {
                _count = _count + 1;
                if (_count > 3)
                    return;
            } else {
                _count = 1;
            }
            _uniqueErrors[formattedMessageWithArgs] = _count;

            if (_count == 3)
                Error("<#FINAL#>" + formattedMessageWithArgs, args);
            else
                Error(formattedMessageWithArgs, args);

        }
        /// <summary>
        /// Error - Use this message type to output internal error logging records occur that are meant for tiered development teams.  
        /// This message type is output by default in builds of the game application.  Error logger calls that fail to output to log will not affect the performance of running game:
        /// </summary>
        public static void Error(string formattedMessageWithArgs, params object[] args) {
            // Errors bypass the early level gate used by Debug and Info; only the Verbosity check
            // in IsLogAccepted can drop them.
            HandleLogMessage(ErrorMessageHandler, true, LogLevel.Error, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Critical - Use this message type to output critical error logging records that are meant for tiered development teams.  
        /// This message type is output by default in builds of the game application.  
        /// Critical logger calls that fail to output to log will not affect the performance of running game.
        /// </summary>
        public static void Critical(string formattedMessageWithArgs, params object[] args) {
            HandleLogMessage(ErrorMessageHandler, true, LogLevel.Critical, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Break - Use in conjunction with Critical or Error to mark the place where the error occurred in the log.
        /// </summary>
        public static void Break() {
            // Passing null makes HandleLogMessage log "<BREAK>" at Error level.
            Break(null);
        }

        /// <summary>
        /// Break - logs a break marker or the given message at error level.
        /// </summary>
        public static void Break(string formattedMessageWithArgs, params object[] args) {
            HandleLogMessage(BreakMessageHandler, true, LogLevel.Error, formattedMessageWithArgs, args);
        }

        /// <summary>
        /// Before writing, compares the message and level with the previous line and uses
        /// s_DuplicateLines and a deadline 2000 ms ahead to decide whether to write, drop or
        /// summarize it; any exception falls back to writing the message with an error tag.
        /// </summary>
        private static void WriteLineToLogFile(LogLevel level, string message) {
            if (message == null || s_LogWriter == null)
                return;
            string timeStamp = GetTimeStamp();
            try {
                // Only an exact match on both text and level counts as a repeat.
                if (message == s_LastMessageWrittenToLogFile && level == s_LastLogLevelWrittenToLogFile) {
                    s_DuplicateLines++;
                    if (s_DuplicateLines == 1)
                        s_TimeToReportDuplicateLines = Environment.TickCount + 2000;
                    else if (Environment.TickCount < s_TimeToReportDuplicateLines)
                        return;
                }
                // When the counter is above one, the earlier message is written once with a
                // REPEATS count and the timestamp of its first occurrence.
                if (s_DuplicateLines > 0) {
                    if (s_DuplicateLines == 1) {
                        _WriteLineToLogFile(s_LastLogLevelWrittenToLogFile, timeStamp, s_LastMessageWrittenToLogFile);
                    } else {
                        string _uniqueMessage = "<#REPEATS=" + s_DuplicateLines + ">" + s_DuplicateMessageFirstTimeStamp + s_LastMessageWrittenToLogFile;
                        _WriteLineToLogFile(s_LastLogLevelWrittenToLogFile, timeStamp, _uniqueMessage);
                    }
                }
                // Resetting here makes the current message the new baseline for repeat detection.
                s_DuplicateLines = 0;
                s_LastMessageWrittenToLogFile = message;
                s_LastLogLevelWrittenToLogFile = level;
                s_DuplicateMessageFirstTimeStamp = timeStamp;
                _WriteLineToLogFile(level, timeStamp, message);
            } catch {
                try {
                    _WriteLineToLogFile(level, timeStamp, "<WriteLineToLogFile()-ERROR>" + message);
                } catch {

                }
            }


        }

        /// <summary>
        /// Each line has the form "[Level] [time sec]message". s_BytesWritten counts string
        /// characters, not encoded bytes.
        /// </summary>
        private static void _WriteLineToLogFile(LogLevel level, string timeStamp, string message) {
            // The cap is checked before writing, so once more than 99999 characters are written
            // all further lines are dropped, and the last line written may push the total past the
            // cap.
            if (s_BytesWritten > 99999)
                return;
            string _line;
            lock (s_Lock) {
                if (s_LogWriter != null) {
                    lock (s_LogWriter) {
                        _line = "[" + level.ToString() + "] " + timeStamp + message;
                        s_LogWriter.WriteLine(_line);
                        s_BytesWritten += _line.Length;
                        // Error and Critical lines are flushed at once so they reach disk even if
                        // the process dies; other levels wait for Update unless AlwaysFlush is
                        // set.
                        if (level <= LogLevel.Error || AlwaysFlush) {
                            Flush();
                        } else
                            s_LogsWrittenSinceLastFlush = true;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes Time.ApplicationTime on every read, so each timestamp reflects the current
        /// moment.
        /// </summary>
        public static Time TimeNow {
            get {
                Time.UpdateApplicationTime();
                return Time.ApplicationTime;
            }
        }

        /// <summary>
        /// Meant to be called periodically; it flushes only when lines are pending and the deadline
        /// set by the last Flush has passed.
        /// </summary>
        public static void Update() {
            if (s_LogsWrittenSinceLastFlush && TimeNow > s_TimeForNextAutoFlush) {
                Flush();
            }
        }

        public static void Flush() {
            try {
                if (s_LogWriter != null) {
                    // Each flush pushes the next automatic flush 2000 ms past the current time.
                    s_TimeForNextAutoFlush = Time.FromMilliseconds(TimeNow.Milliseconds + 2000);
                    s_LogWriter.Flush();
                    s_LogsWrittenSinceLastFlush = false;
                }
            } catch {

            }
        }

        /// <summary>
        /// Throws if read before a log file name has been assigned, since GetFullPath rejects null.
        /// </summary>
        public static string FilePath {
            get {
                return Path.GetFullPath(LogFileName);
            }
        }

        /// <summary>
        /// Adds a "&lt;&lt;Thread#index:name&gt;&gt;" tag only when the calling thread differs from
        /// the previous caller; indexes follow first-seen order, so the first thread to log is 0.
        /// </summary>
        private static string GetFormattedMessage(string formattedMessageWithArgs, params object[] args) {
            string _prefix = "";
            var thread = Thread.CurrentThread; ;
            if (thread != s_LastThread) {
                var _index = s_Threads.IndexOf(thread);
                if (_index < 0) {
                    _index = s_Threads.Count;
                    s_Threads.Add(thread);
                }
                _prefix = "<<Thread#" + _index + ":" + thread.Name + ">>";
            }
            s_LastThread = thread;

            // A format failure, such as too few args for the placeholders, does not throw; it
            // returns the raw format string, the error text, the arg count and the exception
            // details.
            try {
                string _msg = _prefix + String.Format(formattedMessageWithArgs, args);
                return _msg;
            } catch (Exception _ex) {
                var _msg = _prefix + "<formatError='" + _ex.Message + "'> " + formattedMessageWithArgs + "[" + args.Length + "]" + Environment.NewLine + _ex.ToString();
                return _msg;
            }
        }

        /// <summary>
        /// Returns "&lt;Win&gt; " when IsUnityAccessible is false and an empty string otherwise.
        /// </summary>
        public static string GetPlatformIndicator() {
            string _message = IsUnityAccessible ? "" : "<Win> ";
            return _message;
        }

        /// <summary>
        /// Under two minutes the form is seconds.millis, so 5007 ms gives "[5.7 sec]" because the
        /// fraction is not padded. Above 120000 ms it is minutes:seconds.millis.
        /// </summary>
        public static string GetTimeStamp() {
            try {
                var _curtime = TimeNow;
                string _stamp;
                string _suffix = "]";
                // In this branch _millis holds whole seconds and _seconds holds leftover
                // milliseconds: 125500 ms gives minutes 2, remainder 5500, then 5 and 500, so
                // "[2:5.500 sec]".
                if (_curtime.Milliseconds > 60L * 2000L) { // 2 minutes
                    long _minutes = _curtime.Milliseconds / (60L * 1000L);
                    long _seconds = _curtime.Milliseconds - (_minutes * 60L * 1000L);
                    long _millis = _seconds / 1000L;
                    _seconds = _seconds - (_millis * 1000L);
                    _stamp = "[" + _minutes.ToString() + ":" + _millis.ToString() + "." + _seconds.ToString() + " sec" + _suffix;
                } else {
                    long _millis = _curtime.Milliseconds / 1000L;
                    long _fractionMillis = _curtime.Milliseconds - (_millis * 1000L);
                    _stamp = "[" + _millis.ToString() + "." + _fractionMillis.ToString() + " sec" + _suffix;
                }
                return _stamp;
            } catch (Exception _ex) {
                return "[Time-EXCEPTION:' " + _ex.Message + "']";
            }
        }

        // debug handle methods

        private static int s_NextDebugHandle = -1;
        /// <summary>
        /// Keyed with the default comparer, so objects that override Equals share a handle, and the
        /// dictionary holds a reference to every object it tags.
        /// </summary>
        private static Dictionary<object, int> s_DebugHandles = new Dictionary<object, int>(256);

        /// <summary>
        /// Dictionary.Add throws for a null object or one that already has a handle; GetDebugHandle
        /// checks for an existing entry first.
        /// </summary>
        public static int AssignNextDebugHandle(object obj) {
            // The first call seeds the counter from the absolute tick count modulo 1,000,000, so
            // handles start at a run-dependent value below a million and increase by one per
            // object.
            if (s_NextDebugHandle == -1) {
                s_NextDebugHandle = Environment.TickCount;
                if (s_NextDebugHandle < 0)
                    s_NextDebugHandle = s_NextDebugHandle * -1;
                s_NextDebugHandle = s_NextDebugHandle % 1000000;
            }
            int _handle = s_NextDebugHandle++;
            s_DebugHandles.Add(obj, _handle);
            if (Verbosity >= LogLevel.Verbose)
                Debug("AssignNextDebugHandle() = {0}, for object: {1}", _handle, obj);
            return _handle;
        }

        /// <summary>
        /// Returns the stored handle if the object has one and otherwise assigns the next handle,
        /// so repeated calls for the same object give the same number.
        /// </summary>
        public static int GetDebugHandle(object obj) {
            if (s_DebugHandles == null)
                s_DebugHandles = new Dictionary<object, int>();
            int _handle;
            if (s_DebugHandles.TryGetValue(obj, out _handle)) {
            } else {
                _handle = AssignNextDebugHandle(obj);
            }
            return _handle;
        }

        public static string GetDebugHandleSuffix(object obj) {
            int _handle = GetDebugHandle(obj);
            return "<#" + _handle + ">";
        }

        /// <summary>
        /// Unlike GetDebugHandleSuffix, checks for null first and returns "&lt;nullObj&gt;" instead
        /// of reaching the dictionary.
        /// </summary>
        public static string GetDebugHandleTypePrefix(object obj) {
            if (obj == null)
                return "<nullObj>";
            int _handle = GetDebugHandle(obj);
            return "<" + obj.GetType().Name + "#" + _handle + ">";
        }

        /// <summary>
        /// Read and written by GetFormattedMessage before HandleLogMessage takes s_Lock.
        /// </summary>
        private static Thread s_LastThread = null;
        private static List<Thread> s_Threads = new List<Thread>();

    }
}
