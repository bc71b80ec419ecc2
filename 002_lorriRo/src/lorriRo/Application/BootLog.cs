/*
 * Writes a numbered boot trace to a text file and keeps the most recently constructed instance in
 * the static Instance. The constructor opens the file for overwrite and writes a date header and a
 * banner line. Add appends one line holding the counter, a timer reading, free memory in KB, the
 * managed heap size and the text. If the writer had been closed, Add reopens the file in append
 * mode and closes it again after writing. Close flushes and releases the writer, and every method
 * swallows its exceptions.
 */
using System;
using System.IO;
using lorriRo.Platforms;

namespace lorriRo.Application
{
	public class BootLog
	{
      private int counter;
      private string _logFilename;
      private StreamWriter writer;

      public virtual int Counter => counter;

	   public static BootLog Instance;

      public BootLog(string filename)
		{
         Instance = this;
         try
         {
            _logFilename = filename;
            open(false);

            writer.WriteLine(Time.Now.ToString("yyyy-MM-dd", AppState.DateFormat) + " " + Time.Now.ToLongTimeString());
            writer.WriteLine("--------------------- aldaNex Boot Sequence ---------------------");
         }
         catch (Exception)
         {
         }
      }

	   protected BootLog()
	   {
	   }

      private void open(bool append)
      {
         // A bare name with no backslash is placed under Constants.UserDir. The field is
         // overwritten, so a later reopen in append mode targets the same path without adding the
         // prefix again.
         if (!_logFilename.Contains("\\"))
         {
            _logFilename = Constants.UserDir + _logFilename;
         }

         if (writer == null)
         {
            writer = new StreamWriter(_logFilename, append);
         }
      }

		public virtual void Add(string content)
		{
         Log.Info("BootLog.Add() " + content);
         var isNewLog = false;

         try
         {
            // Forces a collection before the memory figures below are read.
            GC.Collect();
            if (writer == null)
            {
               // Reaching this branch means Close already ran, so the line is appended to the
               // existing file instead of replacing it.
               open(true);
               isNewLog = true;
            }

			counter++;

		   var mills = DebugTimer.GetMills();
		   var memory = Convert.ToUInt32(Platform.Memory.AvailableBytes() / 1024);
		   // Fields are zero-padded but never cut: counter 7 and 1234 mills give "0007 01234", and
		   // larger values simply grow wider.
		   writer.Write(Counter.ToString("0000"));
		   writer.Write(" ");
		   writer.Write(mills.ToString("00000"));
		   writer.Write(" ");
		   writer.Write(memory.ToString("00000"));
		   writer.Write(" ");
		   long mem = GC.GetTotalMemory(false);
		   writer.Write(mem.ToString());
		   writer.Write(" ");
		   writer.Write(content);
		   writer.WriteLine();

         }
         catch (Exception)
		{
         }

         // Once Close has run, each Add opens, writes one line and closes again, so every line
         // reaches the disk on its own.
         if (isNewLog)
         {
            Close();
         }
      }

      public virtual void Close()
      {
         try
         {
            if (writer != null)
            {
               writer.Flush();
               writer.Close();
               writer.Dispose();
               writer = null;
            }
         }
         catch (Exception)
         {
         }
      }
   }

}
