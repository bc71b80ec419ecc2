using System;
using System.IO;
using System.Windows.Forms;

namespace lorriRo.Core
{
    /// <summary>
    /// This class manages a log of all untrapped exceptions.  When ShowMessage is set,
    /// a message box is displayed so the user knows something bad happened.
    /// </summary>
    public class ExceptionLog
    {
        static private string ExceptionLogFilename;
        public static bool ShowMessage = false;

        //"Critical Sections":
        public static Object sl = new Object();  //Lock for this class

        public static int ErrorCounter = 0;
        public static bool LoggingError = false;

        /// <summary>
        /// ExceptionLogFilename is never assigned before this runs, so the log always lives in
        /// Constants.UserDir.
        /// </summary>
        static ExceptionLog()
        {
            if (String.IsNullOrEmpty(ExceptionLogFilename))
                ExceptionLogFilename = Path.Combine(Constants.UserDir, "exceptions.log"); 
        }

        /// <summary>
        /// Logs an untrapped exception to the log file.  This is not application or thread specific.
        /// </summary>
        public static void Log(string source, Exception ex)
        {
            // Incremented outside the lock, so concurrent callers can lose counts.
            ErrorCounter++;
            // Serializes the message box, rollover and append so two threads never move or write
            // the file at once.
            lock (sl)
            {
                if (ShowMessage)
                {
                    string messageText = null;
                    // Throws if ex is null, though the file write below tolerates null.
                    messageText = source + ":" + ex.Message;
                    if (ex.InnerException != null)
                        if (ex.Message != ex.InnerException.Message)
                            messageText += "\r\ninner: " + ex.InnerException.Message;
                    // Blocks the calling thread, while holding the lock, until the user dismisses
                    // the box.
                    Microsoft.VisualBasic.Interaction.MsgBox(messageText, Microsoft.VisualBasic.MsgBoxStyle.OkOnly, null);
                }

                try
                {
                    //Rollover existing log if over 5Kbytes.
                    if (File.Exists(ExceptionLogFilename))
                    {
                        // Once the file passes 5000 bytes it becomes the single "_bu" backup,
                        // replacing any older one, so at most two files exist.
                        if (new FileInfo(ExceptionLogFilename).Length > 5000)
                        {
                            string BackupFilename = ExceptionLogFilename + "_bu";
                            if (File.Exists(BackupFilename)) File.Delete(BackupFilename);
                            File.Move(ExceptionLogFilename, BackupFilename);
                        }
                    }

                    //Write to the file.
                    StreamWriter s = null;
                    s = new StreamWriter(ExceptionLogFilename, true);
                    s.WriteLine(Time.Now.ToString("dddd, MMMM dd, yyyy") + ", " + Time.Now.ToLongTimeString());
                    s.Write(source);
                    s.Write(", ");
                    if (ex != null)
                        s.Write(ex.Message);
                    s.Close();
                    s.Dispose();
                }
                catch
                {
                    // A failed write is only flagged here; the exception is swallowed so logging
                    // never throws back to the caller.
                    LoggingError = true;
                }
            }
        }
    }
}
