/*
 * Writes application log entries to a log file and keeps a size-capped in-memory copy that can be
 * drained and sent to the account service. The four public level methods go through Write, which
 * appends to the file and then forwards the same text to Log. LogMessage writes to the file only
 * and is ignored while Write runs. WriteToFile stamps each line with a tag, level and application
 * time, writes a header block before the first line after startup, and adds lines to buff until it
 * holds 70000 characters. CheckLogDump drains buff through FlushLogBuffer and uploads it.
 */
using System;
using System.IO;
using System.Text;

using lorriRo;

/// <summary>
/// 日志
/// </summary>
internal static class AppLog
{
    /// <summary>
    /// 标志，避免日志递归输出
    /// </summary>
    private static bool isRunWrite;

    /// <summary>
    /// 空对象，用于格式化日志
    /// </summary>
    private static readonly object[] EmptyObject = new object[0];

    /// <summary>
    /// 日志文件路径
    /// </summary>
    private static string filePath = Log.LogFolderPath + StringTable.Lookup(257553);

    /// <summary>
    /// 是否为新启动，新启动时先写入启动信息
    /// </summary>
    private static bool isNewLaunch = true;

    /// <summary>
    /// 缓冲区
    /// </summary>
    private static StringBuilder buff = new StringBuilder();

    /// <summary>
    /// 输出调试日志
    /// </summary>
    /// <param name="format">格式化语句</param>
    /// <param name="args">格式化参数</param>
    public static void LogDebug(string format, params object[] args)
    {
        Write(Log.LogLevel.Debug, format, args);
    }

    /// <summary>
    /// 输出普通日志
    /// </summary>
    /// <param name="format">格式化语句</param>
    /// <param name="args">格式化参数</param>
    public static void LogInfo(string format, params object[] args)
    {
        Write(Log.LogLevel.Info, format, args);
    }

    /// <summary>
    /// 输出警告日志
    /// </summary>
    /// <param name="format">格式化语句</param>
    /// <param name="args">格式化参数</param>
    public static void LogWarning(string format, params object[] args)
    {
        Write(Log.LogLevel.Warning, format, args);
    }

    /// <summary>
    /// 输出错误日志
    /// </summary>
    /// <param name="format">格式化语句</param>
    /// <param name="args">格式化参数</param>
    public static void LogError(string format, params object[] args)
    {
        Write(Log.LogLevel.Error, format, args);
    }

    /// <summary>
    /// 输出强制日志，强制写入文件
    /// </summary>
    /// <param name="level">日志级别</param>
    /// <param name="text">文本</param>
    private static void Write(Log.LogLevel level, string text, params object[] args)
    {
        try
        {
            // Set before writing so that LogMessage returns early for anything that reaches it
            // while this entry is being forwarded to Log; the finally clears it even if a step
            // throws.
            isRunWrite = true;

            WriteToFile(true, level, text, args);

            // Debug has no case here, so debug entries go only to the file and the buffer.
            switch (level)
            {
                case Log.LogLevel.Error:
                    Log.Error(text, args);
                    break;
                case Log.LogLevel.Warning:
                    Log.Warn(text, args);
                    break;
                case Log.LogLevel.Info:
                    Log.Info(text, args);
                    break;
            }
        }
        finally
        {
            isRunWrite = false;
        }
    }

    /// <summary>
    /// 向日志提交软件启动
    /// </summary>
    public static void LogStartup()
    {
        Log.Info("软件启动");
        // Setting this makes the next WriteToFile put the header block before its line.
        isNewLaunch = true;
    }

    /// <summary>
    /// 将信息写入文件，输出日志
    /// </summary>
    /// <param name="level">日志等级</param>
    /// <param name="text">文本</param>
    private static void WriteToFile(bool force, Log.LogLevel level, string text, object[] args)
    {
        var s = text;
        try
        {
            string tag = force ? StringTable.Lookup(36769) : StringTable.Lookup(257843);
            // The tag and level are joined into the format string itself, so any braces they
            // contain are parsed by string.Format along with those in text; if formatting throws,
            // the catch below logs the raw text.
            s = string.Format(tag + level + "\t" + Time.ApplicationTime + "\t" + text, args);

            // Once the buffer reaches 70000 characters, new lines are left out of it but still
            // written to the file; the buffer only empties through FlushLogBuffer.
            if (buff.Length < 70000)
            {
                // An empty buffer, at start or after a flush, first gets the software version
                // line.
                if (buff.Length == 0)
                {
                    buff.AppendLine(Constants.SoftwareVersion + " w");
                }

                buff.AppendLine(s);
            }

            // The file is opened in append mode for every entry and closed again, so nothing stays
            // open between calls.
            using (StreamWriter sw = new StreamWriter(filePath, true))
            {
                sw.NewLine = "\r\n";
                // The flag is cleared before the header is written, so a failure while writing it
                // does not repeat the header on the next entry.
                if (isNewLaunch)
                {
                    isNewLaunch = false;
                    sw.WriteLine("-- Constants.SoftwareVersion:" + Constants.SoftwareVersion + "\tLog.SoftwareVersion:" + Log.SoftwareVersion + "\t" + lorriRo.Application.DeviceType.Windows);
                    sw.WriteLine("-- Time:" + Time.UtcNow + "\tOS:" + lorriRo.Application.DeviceType.Windows + "\tPath:" + Log.FilePath);

                    if (SubscriptionManager.Instance.CurrentProfile != null)
                    {
                        sw.WriteLine("-- Car:" + SubscriptionManager.Instance.CurrentProfile);
                    }
                    else
                    {
                        sw.WriteLine("-- Car: null");
                    }
                }

                sw.WriteLine(s);
            }
        }
        catch (Exception ex)
        {
            Log.Error("向日志文件写入时，发生异常。level:{0}, text:{1}, ex:{2}", level, text, ex);
            // This append does not check the 70000 limit, so failure notes still grow the buffer
            // after it is full.
            buff.AppendLine("向日志文件写入时，发生异常! 日志:" + text + " 异常:" + ex.Message);
        }
    }

    /// <summary>
    /// 输出日志到工作日志
    /// </summary>
    /// <param name="level">日志级别</param>
    /// <param name="format">格式化字符串</param>
    public static void LogMessage(Log.LogLevel level, string format)
    {
        // Calls made while Write is running are dropped.
        if (isRunWrite)
        {
            return;
        }

        // With EmptyObject, string.Format has no arguments, so a format that contains placeholders
        // throws and ends in the catch of WriteToFile.
        WriteToFile(false, level, format, EmptyObject);
    }

    /// <summary>
    /// 上传缓存的日志
    /// </summary>
    public static bool CheckLogDump(string phone)
    {
        // Draining empties the buffer before the upload, so its contents are not kept if sending
        // fails.
        string content = FlushLogBuffer().Replace("\tPath:", StringTable.Lookup(258025));
        // Any result other than ServiceResult.Accepted returns true; Accepted logs a warning with
        // the phone and content and returns false.
        if (AccountApi.SendLog(phone, content) != ServiceResult.Accepted)
        {
            return true;
        }

        Log.Warn(StringTable.Lookup(258030), phone, content);
        return false;
    }

    /// <summary>
    /// 清除缓存的日志
    /// </summary>
    /// <returns>缓存的日志</returns>
    public static string FlushLogBuffer()
    {
        try
        {
            string s = buff.ToString();
            // Setting Length to zero empties the builder; the finally repeats this so the buffer
            // is cleared on the error path too.
            buff.Length = 0;
            return s;
        }
        catch (Exception ex)
        {
            Log.Error("刷新日志缓存时，发生异常。ex:{0}", ex);
            return "刷新日志缓存时，发生异常：" + ex.Message;
        }
        finally
        {
            buff.Length = 0;
        }
    }
}
