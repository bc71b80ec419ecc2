using System;
using lorriRo.Adsb.Messages;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;

namespace lorriRo.Adsb
{
    /// <summary>
    /// Records raw ADS-B bytes to a binary log. The file starts with an Int64 UTC tick count and an
    /// Int32 device type. After that come records, each led by an Int32 millisecond delta: -1 means
    /// a comment string follows, int.MaxValue ends the file, and any other value is followed by an
    /// Int32 length and that many payload bytes.
    /// </summary>
    public class AdsbStreamRecorder
    {
        public FileStream Stream;
        public BinaryWriter Writer;
        /// <summary>
        /// Environment.TickCount of the first recorded packet; zero means no packet has been
        /// recorded yet, and every later delta is measured from it.
        /// </summary>
        public int StartTicks;
        public bool IsFull = false;
        /// <summary>
        /// Running total of payload bytes only; headers and comments are not counted toward the
        /// 30,000,000 cap in RecordBytes.
        /// </summary>
        public int DataBytes;
        /// <summary>
        /// Comments wait here until the next RecordBytes call writes them ahead of its packet, so a
        /// comment added after the last packet never reaches the file.
        /// </summary>
        List<string> _comments = new List<string>();

        /// <summary>
        /// The one-time info log uses _DoneOnce, so only the first call reports the file count.
        /// </summary>
        public static bool DoLogFilesExist()
        {
            string[] files = Directory.GetFiles(Log.LogFolderPath, "*.iflyadsblog");
            if (_DoneOnce)
            {
                _DoneOnce = false;
                Log.Info("Logging will be enabled for raw network traffic: {0} *.iflyadsblog files detected in {1}", files.Length, Log.LogFolderPath);
            }
            return files != null && files.Length > 0;
        }

        /// <summary>
        /// A fixed-name log that StartRecording deletes if present; new recordings use timestamped
        /// names instead.
        /// </summary>
        public static string OldFilePath = Log.LogFolderPath + "Network.iflyadsblog";
        static bool _DoneOnce = true;
        public static IEnumerable<string> GetLogFiles()
        {
            foreach (var path in Directory.GetFiles(Log.LogFolderPath, "*.iflyadsblog"))
                yield return path;
        }

        public void StartRecording()
        {
            if (Utilities.Paths.FileExists(OldFilePath))
                Utilities.Paths.TryDeleteFile(OldFilePath);

            Log.EliminateExcessLogFiles(Log.LogFolderPath, "*.iflyadsblog", 7, 5);

            var startTime = Time.Now;
            // Names have minute resolution, so two recordings started in the same minute get the
            // same name and the later one replaces the earlier.
            var path = "Network " + startTime.Year + "-" + startTime.Month.ToString("00") + "-" + startTime.Day.ToString("00") + " " + startTime.Hour.ToString("00") + "-" + startTime.Minute.ToString("00") + ".iflyadsblog";
            var filePath = Log.LogFolderPath + path;
            if (Utilities.Paths.FileExists(filePath))
            {
                Log.Warn("Deleting existing log file for replacement: {0}", filePath);
                Utilities.Paths.TryDeleteFile(filePath);
            }
            Stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            Writer = new BinaryWriter(Stream);
            // The header is written once, before any record; playback reads it back in the same
            // order.
            Writer.Write(Time.UtcNow.Ticks);
            if (AdsbDevice.ActiveInstance != null)
                Writer.Write((int)AdsbDevice.ActiveInstance.ConnectedAdsbType);
            else
                Writer.Write(99);
        }

        /// <summary>
        /// Writes one record: queued comments first, then delta, length and payload, flushing after
        /// each so the file stays readable if the app stops.
        /// </summary>
        public void RecordBytes(byte[] data)
        {
            // The check runs before the new packet is counted, so the packet that crosses the cap
            // is still written; every call after that returns at once.
            if (DataBytes > 30000000)
            {
                if (IsFull == false)
                {
                    Log.Warn("Reached {0} bytes--no longer logging", DataBytes);
                    IsFull = true;
                }
                return;
            }
            if (_comments.Count > 0)
            {
                // The queue is copied and cleared before writing, so the pending comments are
                // written once and then dropped from the queue.
                var coms = _comments.ToArray();
                _comments.Clear();
                foreach (var com in coms)
                {
                    Writer.Write(-1);
                    Writer.Write(com);
                    Writer.Flush();
                }
            }
            var ticks = Environment.TickCount;
            if (StartTicks == 0)
                StartTicks = ticks;
            DataBytes += data.Length;
            // Example: the first packet sets StartTicks to 5000; a packet at TickCount 5350 is
            // stored with delta 350.
            var v = ticks - StartTicks;

            Writer.Write(v);
            Writer.Write(data.Length);
            Writer.Write(data);
            Writer.Flush();
        }
        /// <summary>
        /// Once the recorder is full, pending comments are discarded, and at most 20 are held at a
        /// time; extra comments are silently ignored.
        /// </summary>
        public void AddComment(string comment)
        {
            if (IsFull)
            {
                _comments.Clear();
                return;
            }
            if (_comments.Count >= 20)
                return;
            _comments.Add(comment);
        }
        public void Close()
        {
            // int.MaxValue takes the place of a delta and marks the end of the stream for both
            // ReadBytes and DumpToText.
            Writer.Write(int.MaxValue);
            Writer.Close();
        }

    }
    /// <summary>
    /// Replays a recorded log in real time, or scaled by PlaybackSpeed, handing out each payload
    /// once its recorded delta has elapsed.
    /// </summary>
    public class AdsbStreamPlayback
    {
        public FileStream Stream;
        public BinaryReader Reader;
        public DateTime StartTime;
        public int StartTicks;
        public int NextDeltaTicks;
        public bool IsDone;
        public bool IsRunning { get { return !IsDone; } }
        public Application.Settings.Wifi.Brand WifiDevice;

        /// <summary>Play back the file N times faster</summary>
        public float PlaybackSpeed = 1;
        /// <summary>
        /// Set by Start to two seconds ahead; until then ReadBytes returns true with empty data.
        /// </summary>
        Time _pumpWarningDeadline;
        /// <summary>
        /// Once the device heartbeat count passes this value, sped-up playback drops back to normal
        /// speed.
        /// </summary>
        public int HeartBeatsToSlowDown = int.MaxValue;

        public AdsbStreamPlayback()
        {
        }

        byte[] _EmptyData = new byte[0];
        /// <summary>Returns false if no more data to playback</summary>
        public bool ReadBytes(out byte[] data)
        {
            data = _EmptyData;
            long timeout = _pumpWarningDeadline.Milliseconds;
            if (timeout != 0 && Time.ApplicationTime < _pumpWarningDeadline)
                return true;
            if (IsDone)
                return false;
            var nt = Environment.TickCount;
            if (StartTicks == 0)
                StartTicks = nt;
            // Real milliseconds since playback began, which become file time after scaling.
            var ticksOffset = nt - StartTicks;
            if (PlaybackSpeed != 1f)
            {
                if (AdsbDevice.Stats.HeartbeatCount > HeartBeatsToSlowDown)
                {
                    AppState.MapEventRouter.MessageView.AddMessage(7d, "Slow down!!!!");
                    // Moves StartTicks back so file time continues without a jump. At speed 4 with
                    // 1000 ms elapsed, file time is 4000; subtracting 3000 gives an unscaled
                    // offset of 4000.
                    StartTicks -= (int)((PlaybackSpeed - 1f) * ticksOffset);
                    PlaybackSpeed = 1f;
                }
                // Example: at speed 4, 1000 real ms map to 4000 ms of recorded time.
                ticksOffset = (int)(ticksOffset * PlaybackSpeed);
            }
            // Comment records are skipped: each -1 is followed by its string and then the next
            // delta.
            while (NextDeltaTicks == -1)
            {
                Reader.ReadString();
                NextDeltaTicks = Reader.ReadInt32();
            }
            if (ticksOffset >= NextDeltaTicks)
            {
                try
                {
                    ReadCount++;
                    var dataLength = Reader.ReadInt32();
                    // A length above 120000 is taken as a corrupt stream, and playback stops
                    // without reading it.
                    if (dataLength > 120000)
                    {
                        Stop("large stream disconnect");
                        return false;
                    }
                    data = Reader.ReadBytes(dataLength);
                    // Playback stops once fewer than 40 bytes remain after this payload; the
                    // method returns false even though data already holds the bytes just read.
                    if (Reader.BaseStream.Position > Reader.BaseStream.Length - 40)
                    {
                        Stop("playback");
                        return false;
                    }
                    NextDeltaTicks = Reader.ReadInt32();
                    // At the terminator this payload is still returned (true), and IsDone makes
                    // later calls return false.
                    if (NextDeltaTicks == int.MaxValue)
                    {
                        Log.Info("Complete playback: {0} processed={1}", FilePath, Reader.BaseStream.Position);
                        Stop("playback");
                    }
                }
                catch (EndOfStreamException)
                {
                    Stop("ads-b playback desync");
                    return false;
                }
                catch (Exception e)
                {
                    Log.Error("Could not read bytes from playback stream {0}: {1}", FilePath, e);
                    Stop("playback ERROR");
                    return false;
                }

                return true;
            }
            return true;
        }

        /// <summary>
        /// Closes the reader, so the instance cannot resume; later ReadBytes calls return false
        /// once the startup deadline has passed.
        /// </summary>
        public void Stop(string reason)
        {
            Log.Info("Stopping playback: {0} {1} processed={2}", reason, FilePath, Reader.BaseStream.Position);
            IsDone = true;
            Reader.Close();
        }
        public static string FilePath = Log.LogFolderPath + "ADSBReport.iflyadsblog";

        /// <summary>
        /// Speed and heartbeat limit are updated on every call, but the file is opened only the
        /// first time.
        /// </summary>
        public void Start(float speed, int hbSlowDown)
        {
            PlaybackSpeed = speed;
            HeartBeatsToSlowDown = hbSlowDown;
            if (Reader != null)
                return;
            Stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            Reader = new BinaryReader(Stream);
            var t = Reader.ReadInt64();
            StartTime = new DateTime(t);
            // Resetting here counts real time from the end of the header read, not from object
            // creation.
            StartTicks = Environment.TickCount;
            WifiDevice = (Application.Settings.Wifi.Brand)Reader.ReadInt32();
            // The first delta is read ahead, so ReadBytes and DumpToText always hold the delta of
            // the next record.
            NextDeltaTicks = Reader.ReadInt32();
            _pumpWarningDeadline = Time.ApplicationTime + Time.FromSeconds(2);
        }
        public int ReadCount;

        public static void DumpToText()
        {
            var a = new AdsbStreamPlayback();
            // Speed 1 and int.MaxValue turn off the heartbeat slowdown for the dump.
            a.Start(1, int.MaxValue);
            a.DumpToText(Log.LogFolderPath + "Network.txt");
            a.Stop("dumping log");

        }

        void DumpToText(string path)
        {
            var writer = new StreamWriter(path, false);
            writer.WriteLine("START TIME: " + StartTime.ToLongDateString());
            var totalTicks = 0;
            var packetCount = 0;
            var parser = new AdsbMessageParser();

            while (true)
            {
                try
                {
                    if (NextDeltaTicks == -1)
                    {
                        var comment = Reader.ReadString();
                        writer.WriteLine("COMMENT: " + comment);
                        writer.WriteLine();
                    }
                    else
                    {
                        var dataLength = Reader.ReadInt32();
                        // Gap since the previous packet; a gap of 1000 ms or more is flagged as a
                        // major delay, and 400 ms or more as a minor one.
                        var ticks = NextDeltaTicks - totalTicks;
                        string warn;
                        if (ticks >= 1000)
                            warn = "MAJOR DELAY";
                        else if (ticks >= 400)
                            warn = "MINOR DELAY";
                        else warn = "";

                        totalTicks = NextDeltaTicks;
                        var data = Reader.ReadBytes(dataLength);
                        packetCount++;
                        // dt prints a tenth of the millisecond gap (350 ms gives 35); t prints
                        // seconds to two decimals (12340 gives 12.34).
                        writer.Write(warn + " #" + packetCount + " dt=" + Math.Round(ticks * 0.1) + " t=" + Math.Round(NextDeltaTicks * 0.001, 2) + " len=" + dataLength + ": ");
                        var i = 0;
                        while (i < data.Length)
                        {
                            var b = data[i];
                            writer.Write("0x" + b.ToString("X2"));
                            i++;
                        }

                        writer.WriteLine();
                        // One parser is used for the whole dump, so its state carries over from
                        // one packet to the next.
                        parser.Consume(data, data.Length);
                        foreach (var msg in parser.Parse())
                        {
                            // The first byte of each parsed message selects its type.
                            var mt = (MessageType)msg[0];
                            writer.WriteLine("PARSED MSG: " + mt.ToString());
                            if (mt == MessageType.UplinkData)
                            {
                                uint frameBytes;
                                foreach (var df in UplinkReport.Deserialize(msg, out frameBytes).DataFrames)
                                {
                                    var ft = InfoFrame.GetFrameType(df);
                                    var pid = InfoFrame.GetProductId(df);
                                    writer.WriteLine("   Product id: " + pid.ToString());
                                    if (pid == ProductId.Dlac)
                                    {
                                        // DLAC text is decoded from byte 6 to the end of the
                                        // frame.
                                        var text = Dlac.Decode(df, 6, df.Length - 6);
                                        writer.WriteLine("       DLAC-> " + text);
                                    }
                                }
                            }
                            if (mt == MessageType.SkyGuardTWX)
                            {
                                writer.Write("PACKET: ");
                                i = 0;
                                while (i < msg.Length)
                                {
                                    var b = msg[i];
                                    writer.Write("0x" + b.ToString("X2"));
                                    i++;
                                }
                                writer.WriteLine();

                                // Besides printing, SkyGuard messages are passed to the
                                // controller, so dumping has effects outside the text file.
                                lorriRo.SerialDevices.SkyGuardTWXController.SkyGuardTwxDataReceived(msg);
                            }
                        }
                    }
                    NextDeltaTicks = Reader.ReadInt32();
                    if (NextDeltaTicks == int.MaxValue)
                        break;
                }
                catch
                {
                    // Any exception ends the dump and logs bad-CRC totals. With 5 bad and 15 good,
                    // integer math gives 100*5/20 = 25%.
                    Log.Info("Bad CRC Count: {0}", AdsbMessageParser._badCrcCounts.Count);
                    foreach (var pair in AdsbMessageParser._badCrcCounts)
                    {
                        int v;
                        AdsbDevice.s_MessageCounts.TryGetValue(pair.Key, out v);
                        var total = pair.Value + v;
                        var percentBad = 100 * pair.Value / total;
                        Log.Info("   {0} bad={1} / good={2} percent={3}%", pair.Key, pair.Value, v, percentBad);
                    }
                    break;
                }
            }
            // The writer is closed after either the terminator or an exception ends the loop.
            writer.Close();
        }
    }
}
