/*
 * Keeps a set of radar image frames per geographic region in step with a server and draws them on
 * the map. Client.SynchronizeWithServer downloads an index file, and
 * Region.DeserializeFromTextLine turns each of its lines into a region's bounds and frame list,
 * downloading, inflating and loading frame files into ImageSet.Frame pixels. MapLayer.Render
 * picks, among the views whose zoom range admits the map zoom, the one whose region center is
 * nearest the map center, and View.Render blends that view's current frame onto the map's base
 * image, while Animate and its timer step CurrentFrameNumber through the frames. Frame lists are
 * swapped and drawn under the same Region.Lock, and static state such as Client.IsReadyToRender,
 * Client.TimeOfLastSynch and the Region unzip counters links the sync path to the render path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using lorriRo.MapLayers;
using lorriRo.Unzip;
using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class Radar
    {

        /// <summary>
        /// Re-entry guard: StartUpdating returns early while it is set, and StopUpdating clears it.
        /// </summary>
        static bool isUpdating;

        /// <summary>
        /// Name of the index file that SynchronizeWithServerInternal downloads into
        /// Client.TargetFolder, backs up as ".bak" and parses line by line.
        /// </summary>
        protected static string ImageIndexFileName = StringLookup.Lookup(30783);

        public static void StartUpdating_Delayed()
        {
            int delayTimeSec = 7;
            // The call returns at once; StartUpdating runs about 7 seconds later through the
            // platform's delayed-action hook.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(delayTimeSec), StartUpdating);
        }
        public static void StartUpdating()
        {
            // A second call while the flag is set does nothing, so repeated delayed starts do not
            // stack up.
            if (isUpdating)
                return;

            // currentTask is fixed at true, so delayForAWhile is always false here and only a
            // disabled GPS can stop the flag from being set below.
            bool currentTask = true;
            bool delayForAWhile = !currentTask;
            if (delayForAWhile || AppContext.Gps.IsDisabled)
                return;

            isUpdating = true;
        }

        public static void StopUpdating()
        {
            isUpdating = false;
        }

        /// <summary>
        /// Runs one sync with the server unless one of two display states rules it out. The return
        /// value is true only when SynchronizeWithServer reports a freshly downloaded index; every
        /// skip and every exception gives false.
        /// </summary>
        public static bool UpdateImages(ref bool failed)
        {
            // While the gfw layer is showing no sync is attempted, and failed is left as the
            // caller passed it.
            if (AppContext.MapEventRouter.IsGfwLayerShowing)
                return false;

            var baseImage = Globals.AppSettings.BaseImage;
            // A base image whose type name matches the looked-up string also skips the sync; a
            // null base image does not.
            if (baseImage != null && baseImage.BaseTypeName == StringLookup.Lookup(32649))
                return false;

            try
            {
                // localOnly false makes the sync try a download; failed goes by reference so the
                // callee can mark a local-only or missing-index outcome.
                return Client.SynchronizeWithServer(false, ref failed);
            }
            catch (Exception ex)
            {
                // Exceptions, including the parse failure that SynchronizeWithServerInternal logs
                // and rethrows, stop here as a warning and a false result.
                Log.Warn("Exception while updating radar snapshots from server", ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the region image folder from a zip archive kept in the resources folder: the
        /// NEXRAD folder under Client.TargetFolder is emptied and recreated, then every archive
        /// entry is extracted relative to Client.TargetFolder. The zip handle is closed in the
        /// finally block whichever way the method leaves.
        /// </summary>
        private static void ClearCache()
        {
            string tempFolder = Constants.ResourcesDir + "nexrad_cache.zip";
            lorriRo.Unzip.InflateZipFile zipFile = new lorriRo.Unzip.InflateZipFile();
            try
            {
                // If the archive cannot be opened, the method returns before touching any folder,
                // so the existing cache stays as it was.
                if (!zipFile.OpenZipFile(tempFolder))
                {
                    Log.ErrorLimited("Radar.ClearCache: failed to open zip file: {0}", tempFolder);
                    return;
                }

                string targetFolder = Client.TargetFolder;
                string nexradRegionFolder = targetFolder + "NEXRAD";

                // Contents are deleted before extraction, so no stale frame in that folder
                // outlives the rebuild; entries extract relative to targetFolder, so their own
                // paths decide where they land.
                Paths.TryDeleteDirectoryContents(nexradRegionFolder);
                Paths.EnsureDirectoryExists(nexradRegionFolder);

                foreach (var dirEntry in zipFile.ZipDir)
                {
                    // Entries whose names end in "/" are directories; they are created rather than
                    // inflated.
                    if (dirEntry.FileName.EndsWith("/"))
                    {
                        Paths.EnsureDirectoryExists(targetFolder + dirEntry.FileName);
                        continue;
                    }

                    // A failed entry is logged and the loop goes on with the next one, so one bad
                    // entry does not stop the rest from being written.
                    if (!zipFile.DecompressZipFile(dirEntry, targetFolder, null, true, true))
                    {
                        Log.Error("Radar.ClearCache: failed to decompress entry: {0}", dirEntry.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the extraction at that entry; entries already written stay on
                // disk.
                Log.Error("Radar.ClearCache", tempFolder, ex);
            }
            finally
            {
                if (zipFile != null)
                    zipFile.CloseZipFile();
            }
        }

        /// <summary>
        /// Builds the fixed region table on first use of Client.Regions. Two-argument entries take
        /// the defaults of that constructor: scale 1 and zoom arguments 1 to 21, stored as 0 to 20.
        /// Table order matters twice: GetRegion returns the first prefix match, and MapLayer.Render
        /// keeps the earlier view when two region centers are equally far from the map center.
        /// </summary>
        protected static List<Radar.Region> InitializeRegions()
        {
            var regions = new List<Radar.Region>(11);
            // Seven-argument form: scale-down factor 2 and zoom arguments 22 to 99, stored as
            // MinZoomLevel 21 and MaxZoomLevel 98, so this region is drawn only when zoomed in.
            regions.Add(new Radar.Region(StringLookup.Lookup(31151), StringLookup.Lookup(31164), StringLookup.Lookup(31106), true, 2, 22, 99));
            regions.Add(new Radar.Region(StringLookup.Lookup(31179), StringLookup.Lookup(31193)));
            regions.Add(new Radar.Region(StringLookup.Lookup(32428), StringLookup.Lookup(32442)));
            regions.Add(new Radar.Region(StringLookup.Lookup(32388), StringLookup.Lookup(32400)));
            regions.Add(new Radar.Region(StringLookup.Lookup(31058), StringLookup.Lookup(31138)));
            regions.Add(new Radar.Region(StringLookup.Lookup(31037), StringLookup.Lookup(30989)));
            regions.Add(new Radar.Region(StringLookup.Lookup(32296), StringLookup.Lookup(32313)));
            regions.Add(new Radar.Region(StringLookup.Lookup(32449), StringLookup.Lookup(32464)));
            regions.Add(new Radar.Region(StringLookup.Lookup(31002), StringLookup.Lookup(31081)));
            regions.Add(new Radar.Region(StringLookup.Lookup(30755), StringLookup.Lookup(30770)));
            regions.Add(new Radar.Region(StringLookup.Lookup(31094), StringLookup.Lookup(31045)));
            regions.Add(new Radar.Region(StringLookup.Lookup(32491), StringLookup.Lookup(32506), null, true, 1, 0, 99));
            // Zoom arguments 0 to 20 are stored as -1 to 19, so these regions are candidates at
            // every map zoom from 0 up to 19.
            regions.Add(new Radar.Region(StringLookup.Lookup(32339), StringLookup.Lookup(32350), StringLookup.Lookup(32418), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(32477), StringLookup.Lookup(31023), StringLookup.Lookup(31027), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(32380), StringLookup.Lookup(32325), StringLookup.Lookup(32329), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(31219), StringLookup.Lookup(31229), StringLookup.Lookup(31169), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(31123), StringLookup.Lookup(31205), StringLookup.Lookup(31209), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(32261), StringLookup.Lookup(32277), StringLookup.Lookup(32281), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(32355), StringLookup.Lookup(57165), StringLookup.Lookup(32370), false, 1, 0, 20));
            regions.Add(new Radar.Region(StringLookup.Lookup(32413), StringLookup.Lookup(32484), null, false, 2, 21, 99));
            return regions;
        }

        /// <summary>
        /// Linear, exact and case-sensitive search by prefix; the first match wins and null means
        /// the prefix is not in the table, which makes DeserializeFromTextLine skip that index
        /// line.
        /// </summary>
        protected static Radar.Region GetRegion(List<Radar.Region> regions, string prefix)
        {
            foreach (var region in regions)
            {
                if (region.Prefix == prefix)
                    return region;
            }
            return null;
        }

        /// <summary>
        /// The map shows radar when the setting is on; otherwise only while the weather view is
        /// focused and the last sync is under 2 hours old. With no sync and no frames,
        /// TimeSinceLastSynch gives 10 days, so the result is false.
        /// </summary>
        public static bool IsShownOnMap
        {
            get
            {
                if (AppContext.AppSettings.ShowNexradOnMap)
                    return true;

                if (!WeatherLayer.IsWeatherFocused)
                    return false;

                return Radar.Client.TimeSinceLastSynch.TotalHours < 2d;
            }
        }

        public partial class Region
        {
            /// <summary>
            /// Static tallies shared by every region; the unzip timing fields here are plain
            /// counters with no logic in this class.
            /// </summary>
            public static int UnzipCount;
            public static int UnzipFileCount;
            public static int UnzipMsecTotal;
            public static int WaitMsec;
            /// <summary>
            /// SynchronizeWithServerInternal, after parsing the index, sleeps in 5 ms steps until
            /// application time passes this value.
            /// </summary>
            public static Time BackgroundUnzipExpiration;
            private static lorriRo.Unzip.InflateZipFile zipFile;

            /// <summary>
            /// Failure and completion counts and the report flag are per sync: ResetStats zeroes
            /// them at the start of each sync that gets past its time and rendering checks.
            /// </summary>
            public static int FailedUnzipCount;
            public static int CompletedUnzipCount;
            public static bool IssuesReported;

            public string Name;
            public string Prefix;
            /// <summary>
            /// Set from field 1 of an index line and written back unchanged by SerializeToTextLine.
            /// </summary>
            public double ProjectionRatio;
            /// <summary>
            /// Opposite corners of the region: View.Render takes top-left as (MaxCoord latitude,
            /// MinCoord longitude) and bottom-right as (MinCoord latitude, MaxCoord longitude).
            /// </summary>
            public Coordinate MinCoord;
            public Coordinate MaxCoord;
            /// <summary>
            /// Set by FindCenter; MapLayer.Render measures distance from the map center to this
            /// point to choose which region to draw.
            /// </summary>
            public Coordinate CenterCoord;
            /// <summary>
            /// The region's frames; DeserializeFromTextLine replaces Images.Frames wholesale under
            /// Lock, so code that holds the old list sees it cleared.
            /// </summary>
            public ImageSet Images;
            public int ScaleDownFactor;
            /// <summary>
            /// Both zoom limits are stored one less than the constructor arguments and are compared
            /// inclusively with the map zoom.
            /// </summary>
            public int MinZoomLevel;
            public int MaxZoomLevel;
            public bool IsConus;
            public double SourcePixelSize;
            public bool IsManualComposite;

            /// <summary>
            /// Fixed at construction from Client.TargetFolder, so a later change to
            /// Client.TargetFolder does not move it; DeserializeFromTextLine builds the same path
            /// itself.
            /// </summary>
            public readonly string TargetFolder;

            /// <summary>
            /// Defaults to the prefix plus "gfw" when the constructor gets null.
            /// </summary>
            internal string gfwPrefix;

            /// <summary>
            /// Makes Dispose idempotent, so the finalizer does not release frame bitmaps a second
            /// time.
            /// </summary>
            bool isDisposed;

            /// <summary>
            /// Makes the older frames renderable before an animation: frames are visited from the
            /// last down to index 1, and index 0 is left as it is. A missing file is downloaded,
            /// then loaded without filtering; a frame that still has no pixels is removed.
            /// </summary>
            public void LoadAllFrames()
            {
                DebugTimer.StartEvent("LoadAllFrames");
                try
                {
                    // Walking backwards lets RemoveAt(index) drop a frame without shifting the
                    // indexes still to be visited.
                    for (int index = Images.Frames.Count - 1; index >= 1; index--)
                    {
                        var frame = Images.Frames[index];

                        // Frames that already hold a Bitbank or BinImage are not reloaded.
                        if (frame.IsBitmapValid)
                            continue;

                        string frameName = Images.GetFileName(frame);
                        string filepath = TargetFolder + frameName;
                        if (!File.Exists(filepath))
                        {
                            // The conus folder address continues past its "/Data/NEXRAD/" marker,
                            // so DownloadFromServer cuts it there and appends "/", the lowercased
                            // prefix, "/" and the frame file name.
                            Client.DownloadFromServer(Client.lorriRo_ConusFolderURL, TargetFolder, Prefix + "/", frameName, 0L);
                        }
                        Size origSize;
                        if (File.Exists(filepath))
                            frame.LoadBitmap(filepath, false, 1, out origSize);
                        if (!frame.IsBitmapValid)
                        {
                            Log.Warn("Radar.Region.LoadAllFrames: failed to load: {0}, file: {1}", this, filepath);
                            // A frame whose file could not be fetched or read is dropped, so the
                            // animation skips it instead of drawing a blank step.
                            Images.Frames.RemoveAt(index);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop at that frame; since the catch does not rethrow,
                    // the debug timer event is still ended below.
                    Log.Error("Radar.Region.LoadAllFrames: {0}", this, ex);
                }
                DebugTimer.EndEvent("LoadAllFrames");
            }

            /// <summary>
            /// Parses one index line of the form prefix|ratio|lat,lon|lat,lon|suffix,suffix,...
            /// into the matching region. Each suffix becomes a frame (an existing one is reused),
            /// missing files are downloaded unless localOnly, and only the first frame that loads
            /// from disk is decoded here. The new list is swapped in under the region lock, frames
            /// that dropped out have their bitmaps released, and on a full load PNG files the line
            /// no longer names are deleted. Returns the region, or null for an unknown prefix,
            /// shutdown or any exception.
            /// </summary>
            public static Region DeserializeFromTextLine(string textLine, bool loadOnlyLatest, int percentage, bool localOnly)
            {
                try
                {
                    var cultureInfo = AppContext.AppCulture;
                    // A line with fewer than five fields, or a null line, throws here or in the
                    // parsing below and ends in the catch with a null result.
                    string[] parts = textLine.Split('|');
                    string prefix = parts[0];
                    // Numbers are read with the application culture, so the decimal separator in
                    // the file must match that culture.
                    double proj = double.Parse(parts[1], cultureInfo);
                    string[] strArray = parts[2].Split(',');
                    double latitude1 = double.Parse(strArray[0], cultureInfo);
                    double longitude1 = double.Parse(strArray[1], cultureInfo);
                    var coord1 = Coordinate.FromDegrees(latitude1, longitude1);
                    strArray = parts[3].Split(',');
                    double latitude2 = double.Parse(strArray[0], cultureInfo);
                    double longitude2 = double.Parse(strArray[1], cultureInfo);
                    var coord2 = Coordinate.FromDegrees(latitude2, longitude2);
                    string[] files = parts[4].Split(',');

                    // The region must already exist in the fixed table; index lines cannot add
                    // regions.
                    var region = Radar.GetRegion(Radar.Client.Regions, prefix);
                    if (region == null)
                        return null;

                    string localRegionFolder = Client.TargetFolder + region.Prefix + "\\";
                    Paths.EnsureDirectoryExists(localRegionFolder);

                    // A quick load keeps localFiles empty, so the cleanup at the end deletes
                    // nothing.
                    var localFiles = !loadOnlyLatest ? new List<string>(Directory.GetFiles(localRegionFolder, "*.png"))
                                                     : new List<string>(0);

                    var frames = new List<ImageSet.Frame>(files.Length);

                    // Stays true until one frame's file has been decoded here; after that, later
                    // frames are kept by file presence alone and decoded later by LoadAllFrames.
                    // Frames that already had pixels do not change it.
                    bool startFromZero = true;
                    for (int fileIndex = 0; fileIndex < files.Length; fileIndex++)
                    {
                        string file = files[fileIndex];
                        if (string.IsNullOrEmpty(file))
                            continue;

                        // Reusing the existing Frame keeps its decoded pixels, and the Contains
                        // check in the lock below then spares its bitmap from release.
                        var frame = region.Images.FindFrame(file);
                        if (frame == null)
                        {
                            frame = new ImageSet.Frame(file);
                        }

                        string fileName = region.Images.GetFileName(frame);
                        string localFilepath = localRegionFolder + fileName;

                        // A suffix holding path separators or ".." would resolve outside the
                        // region folder; such frames are logged and left out of the list.
                        if (!IsFileInFolder(localRegionFolder, localFilepath))
                        {
                            Log.Warn("Radar.Region.DeserializeFromTextLine: ignoring frame with invalid file name: {0}", file);
                            continue;
                        }

                        if (!frame.IsBitmapValid)
                        {
                            if (!localOnly)
                            {
                                if (!File.Exists(localFilepath))
                                {
                                    // The download is inflated under a ".tmp" name and renamed
                                    // when complete, so File.Exists(localFilepath) never sees a
                                    // half-written frame.
                                    string tempPath = fileName + ".tmp";
                                    // The stream address is DownloadURL with its "/Data/NEXRAD/"
                                    // marker replaced by the lowercased prefix, "/" and the ".tmp"
                                    // name; a null stream leaves the file missing and the frame is
                                    // then dropped below.
                                    Stream localZipStream = Client.DownloadFromZipStreamFromServer(Client.DownloadURL, localRegionFolder, region.Prefix + "/", tempPath, 0L);
                                    if (localZipStream != null)
                                    {
                                        // On shutdown the method returns before the swap, so the
                                        // region keeps its previous frame list.
                                        if (AppContext.MapEventRouter.IsShuttingDown)
                                            return null;

                                        // percentage is 0 for the first index line, which is when
                                        // DecompressRadarImages may show its mitigation message.
                                        DecompressRadarImages(localZipStream, localRegionFolder, tempPath, percentage);
                                    }
                                }
                            }

                            if (startFromZero)
                            {
                                if (File.Exists(localFilepath))
                                {
                                    Size origSize;
                                    frame.LoadBitmap(localFilepath, false, 1, out origSize);

                                    // A file that fails to decode is deleted so that a later sync
                                    // downloads it again; startFromZero stays true and the next
                                    // frame gets a chance to load.
                                    if (!frame.IsBitmapValid)
                                        Paths.TryDeleteFile(localFilepath);
                                    else
                                        startFromZero = false;
                                }
                            }
                        }

                        // A frame is kept when it has pixels or its file is on disk; a quick load
                        // stops after the first kept frame, giving a one-frame list.
                        if (frame.IsBitmapValid || File.Exists(localFilepath))
                        {
                            frames.Add(frame);

                            if (loadOnlyLatest)
                                break;
                        }

                        // Files named by the line are removed from localFiles, leaving only
                        // orphans for the cleanup below; the match is an exact, case-sensitive
                        // string compare against Directory.GetFiles results.
                        int index = localFiles.IndexOf(localFilepath);
                        if (index >= 0)
                            localFiles.RemoveAt(index);
                    }

                    // View.Render takes the same Region.Lock, so a frame is never drawn while the
                    // bounds or the frame list are half replaced.
                    lorriRo.Lock.Execute(region.Lock, "Deserialize", delegate
                                               {
                                                   region.ProjectionRatio = proj;
                                                   region.MinCoord = coord1;
                                                   region.MaxCoord = coord2;
                                                   region.FindCenter();
                                                   // Bitmaps of frames missing from the new list are
                                                   // released here; frames carried over keep theirs.
                                                   foreach (var oldFrame in region.Images.Frames)
                                                   {
                                                       if (!frames.Contains(oldFrame))
                                                           oldFrame.Bitmap.Deallocate();
                                                   }
                                                   region.Images.Frames.Clear();
                                                   region.Images.Frames = frames;
                                               });

                    // Example: the line names three frames and the folder holds five PNG files, so
                    // the two unnamed files are deleted. Quick loads skip this step.
                    if (!loadOnlyLatest)
                    {
                        foreach (string file in localFiles)
                            Paths.TryDeleteFile(file);
                    }

                    return region;
                }
                catch (Exception ex)
                {
                    Log.Error("Radar.Region.DeserializeFromTextLine: {0}", textLine, ex);
                }

                return null;
            }


            /// <summary>
            /// Resolves both paths to full form and compares the file's parent directory with the
            /// folder, ignoring case and trailing separators. Example: folder "C:\d\ABC\" and file
            /// "C:\d\ABC\..\x.png" give parent "C:\d", which differs from "C:\d\ABC", so the result
            /// is false. Any exception, such as invalid path characters, also gives false.
            /// </summary>
            private static bool IsFileInFolder(string folder, string filepath)
            {
                try
                {
                    string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string parent = Path.GetDirectoryName(Path.GetFullPath(filepath));
                    return string.Equals(parent, fullFolder, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Inflates one downloaded frame and pauses 10 ms after it. The longer message is shown
            /// at most once per sync, and only while percentage is 0 after a failure in the same
            /// sync. percentage is i*100/count, so with 200 index lines the first two lines (i = 0
            /// and 1) both give 0.
            /// </summary>
            private static void DecompressRadarImages(Stream zipStream, string targetFolder, string fileName, int percentage)
            {
                if (percentage == 0 && Region.FailedUnzipCount > 0 && !mitigationShown)
                {
                    mitigationShown = true;
                    AppContext.MapEventRouter.MessageView.AddMessage(5.0, "We are having issues getting radar information delivered to you. You can restart the app, but once it has been connected to the server, periodic issues delivering radar may occur if other network applications are simultaneously active.  To mitigate use of radar and other data from the server, we suggest you click the checkbox for the use exclusively of cached data.");
                }
                Region.DecompressRadarImagesLocked(zipStream, targetFolder, fileName);
                Thread.Sleep(10);
            }

            /// <summary>
            /// Inflates the first file of the zip archive read from zipStream into targetFolder
            /// as fileName, then drops a ".tmp" ending from the name, so a half-written frame never
            /// carries the name the loader looks for. False when the archive holds no file or
            /// anything fails.
            /// </summary>
            internal static bool InflateDownloadToFile(Stream zipStream, string targetFolder, string fileName)
            {
                // The handle is closed in the finally block on every exit, including the early
                // false returns.
                InflateZipFile zip = new InflateZipFile();
                try
                {
                    Stream source = zipStream;
                    // A seekable stream is attached as is; a non-seekable one is copied to memory
                    // and the original stream closed.
                    if (!source.CanSeek)
                    {
                        // The archive directory sits at the end, so the download is read whole.
                        source = new MemoryStream();
                        zipStream.CopyTo(source);
                        zipStream.Close();
                        source.Position = 0;
                    }
                    // A stream that does not read as a zip archive gives false before anything is
                    // written.
                    if (!zip.AttachToStream(source))
                        return false;
                    // Only the first non-directory entry is written; any further entries are
                    // ignored.
                    FileHeader entry = zip.ZipDir.Find(h => !h.FileName.EndsWith("/"));
                    if (entry == null || !zip.DecompressZipFile(entry, targetFolder, fileName, true, true))
                        return false;
                    string written = Path.Combine(targetFolder, fileName);
                    // Example: "frame.png.tmp" is renamed to "frame.png". A name without ".tmp"
                    // stays as written.
                    if (written.EndsWith(".tmp"))
                    {
                        string final = written.Substring(0, written.Length - 4);
                        // File.Move throws when the destination exists, so an older final file is
                        // deleted first.
                        if (File.Exists(final))
                            File.Delete(final);
                        File.Move(written, final);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("Radar.Region.InflateDownloadToFile: {0} {1}", fileName, ex);
                    return false;
                }
                finally
                {
                    zip.CloseZipFile();
                }
            }

            /// <summary>
            /// Ensures the mitigation message appears at most once per sync; ResetStats clears it.
            /// </summary>
            private static bool mitigationShown;

            /// <summary>
            /// Called at the start of each sync that passes its time and rendering checks, so every
            /// count and flag below describes the current sync only.
            /// </summary>
            public static void ResetStats()
            {
                mitigationShown = false;
                FailedUnzipCount = 0;
                CompletedUnzipCount = 0;
                IssuesReported = false;
            }

            /// <summary>
            /// Counts each inflate result and raises the delivery warning once per sync when
            /// failures reach 7 and completions do not exceed failures. Example: 7 failures and 5
            /// completions show it; 7 failures and 8 completions do not, but an eighth failure with
            /// 8 completions does, since 8 &gt; 8 is false.
            /// </summary>
            private static void DecompressRadarImagesLocked(Stream zipStream, string targetFolder, string fileName)
            {
                bool isOk = Region.InflateDownloadToFile(zipStream, targetFolder, fileName);

                if (isOk)
                {
                    Region.CompletedUnzipCount++;
                    return;
                }

                int newFailureCount = Region.FailedUnzipCount + 1;
                Region.FailedUnzipCount = newFailureCount;
                if (Region.IssuesReported ||
                    Region.FailedUnzipCount < 7)
                    return;

                if (Region.CompletedUnzipCount > Region.FailedUnzipCount)
                    return;

                // Setting IssuesReported also changes which message SynchronizeWithServerInternal
                // shows after a downloaded index is parsed.
                Region.IssuesReported = true;
                AppContext.MapEventRouter.MessageView.AddMessage(5.0, "We are having issues getting radar information delivered to you. You can restart the app, but once it has been connected to the server, periodic issues delivering radar may occur if other network applications are simultaneously active.");
            }

            public string GFWName
            {
                // gfwPrefix followed by a looked-up suffix.
                get { return gfwPrefix + StringLookup.Lookup(31729); }
            }

            /// <summary>
            /// Conus region with scale 1 and zoom arguments 1 to 21, stored as MinZoomLevel 0 and
            /// MaxZoomLevel 20.
            /// </summary>
            public Region(string name, string prefix)
                : this(name, prefix, null, true, 1, 1, 21)
            {
            }

            /// <summary>
            /// Zoom arguments 1 to 99, stored as 0 to 98.
            /// </summary>
            public Region(string name, string prefix, string gfwPrefix, bool isConus)
                : this(name, prefix, gfwPrefix, isConus, 1, 1, 99)
            {
            }

            /// <summary>
            /// Guards the bounds and frame-list swap in DeserializeFromTextLine against
            /// View.Render.
            /// </summary>
            public readonly object Lock = new object();
            public Region(string name, string prefix, string gfwPrefix, bool isConus, int scaleDownFactor, int minZoom, int maxZoom)
            {
                Name = name;
                Prefix = prefix;

                // This one prefix marks a manual composite, which FindCenter gives a fixed center
                // instead of one taken from the bounds.
                if (prefix == "QPFHSR")
                    IsManualComposite = true;

                // Client.TargetFolder is set in Client's static constructor, which runs before
                // this line reads it.
                TargetFolder = Client.TargetFolder + prefix + "\\";

                this.gfwPrefix = gfwPrefix ?? (prefix + "gfw");
                Images = new ImageSet(prefix);
                IsConus = isConus;
                ScaleDownFactor = scaleDownFactor;
                // Example: maxZoom 20 is stored as 19, so MapLayer.Render admits map zoom 19 but
                // not 20.
                MinZoomLevel = minZoom - 1;
                MaxZoomLevel = maxZoom - 1;
            }

            /// <summary>
            /// Releases frame bitmaps when a region is collected without an explicit Dispose;
            /// isDisposed prevents a second release.
            /// </summary>
            ~Region()
            {
                if (!isDisposed)
                    Dispose();
            }



            public override string ToString()
            {
                // Log text with the prefix and current frame count.
                return "Region=" + Prefix + ", ImageCount=" + Images.Frames.Count + StringLookup.Lookup(36248);
            }

            /// <summary>
            /// Releases every frame's bitmap but leaves the frames in the list; later calls return
            /// at once.
            /// </summary>
            public void Dispose()
            {
                if (isDisposed)
                    return;
                isDisposed = true;

                foreach (var frame in Images.Frames)
                {
                    frame.Bitmap.Deallocate();
                }
            }

            /// <summary>
            /// Called after the bounds are set in DeserializeFromTextLine; the resulting center
            /// drives the nearest-region choice in MapLayer.Render.
            /// </summary>
            public void FindCenter()
            {
                if (IsManualComposite)
                {
                    // A manual composite's center is fixed at latitude 67, longitude -160 whatever
                    // its bounds.
                    CenterCoord = Coordinate.FromDegrees(67, -160);
                    return;
                }

                var rect = new GeoRectangle(MinCoord, MaxCoord);
                CenterCoord = rect.GetCenter();
            }

            /// <summary>
            /// Writes the same field layout DeserializeFromTextLine reads:
            /// prefix|ratio|minLat,minLon|maxLat,maxLon| then the frame suffixes in list order. The
            /// first flag keeps the comma between suffixes only, so frames "A" and "B" end the line
            /// with "|A,B".
            /// </summary>
            public string SerializeToTextLine()
            {
                bool first = true;
                var sb = new StringBuilder(500);

                sb.Append(Prefix + "|");
                sb.Append(ProjectionRatio + "|");
                sb.Append(MinCoord.Latitude.Degrees + "," + MinCoord.Longitude.Degrees + "|");
                sb.Append(MaxCoord.Latitude.Degrees + "," + MaxCoord.Longitude.Degrees + "|");
                foreach (var frame in Images.Frames)
                {
                    if (!first)
                        sb.Append(",");
                    else
                        first = false;

                    sb.Append(frame.Suffix);
                }

                return sb.ToString();
            }


        } // ~ Radar.Region

        /// <summary>
        /// Lays four bytes over one int. On a little-endian machine byte 0 is the lowest byte of
        /// ARGB, so ARGB 0x80FF0000 reads as Alpha 0x80, Red 0xFF, Green 0 and Blue 0.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Color32
        {
            [FieldOffset(0)]
            public byte Blue;
            [FieldOffset(1)]
            public byte Green;
            [FieldOffset(2)]
            public byte Red;
            [FieldOffset(3)]
            public byte Alpha;
            [FieldOffset(0)]
            public int ARGB;

            /// <summary>
            /// Writing through the overlapping int fills all four byte fields at once.
            /// </summary>
            public static Color32 FromARGB(int argb)
            {
                Color32 color = default(Color32);
                color.ARGB = argb;
                return color;
            }

            /// <summary>
            /// Builds a System.Drawing color from the four bytes in alpha, red, green, blue order.
            /// </summary>
            public Color Color
            {
                get { return Color.FromArgb(Alpha, Red, Green, Blue); }
            }
        }

        public partial class BinImage
        {
            static List<byte> header = new List<byte>(100000);
            static List<int> frameOffsets = new List<int>(256);
            private const int initialSize = 2500000;
            static Bitmaps.Bitbank zeroBuffer;
            /// <summary>
            /// 4096 ints, 16384 bytes, allocated and locked through the platform memory manager and
            /// zeroed by the static constructor.
            /// </summary>
            public static IntPtr ZeroesBuffer;
            public static readonly int ZeroesBufferLength;

            public bool IsNightMode;
            public string Name;

            byte[] buffer;
            int[] ints;
            public Size Size;

            /// <summary>
            /// InternalLoadFromFile rejects any file whose first int differs from this value.
            /// </summary>
            public static int FormatVersion;

            private static ImageSet.Frame cachedFrame;
            private static int cachedFrameIndex;

            /// <summary>
            /// Allocates the shared buffers once. The loop writes zero wherever a value is not
            /// already zero, so all 4096 ints end as zero whatever the allocator returned.
            /// </summary>
            unsafe static BinImage()
            {
                ZeroesBufferLength = 4096 * 4;
                FormatVersion = 10000;
                cachedFrame = null;

                // A 2500 by 1000 Bitbank, flagged below as a shared buffer.
                zeroBuffer = new Bitmaps.Bitbank("BinImage: zeroBuffer", 2500, 1000);

                zeroBuffer.IsSharedBuffer = true;
                ZeroesBuffer = Platform.MemoryManager.VirtualAllocAndLockWrap(ZeroesBufferLength, "BinImage.ZeroesBuffer");

                var zb = (int*)ZeroesBuffer;

                for (int i = 0; i < 4096; i++)
                {
                    if (zb[i] == 0)
                        continue;

                    zb[i] = 0;
                }
            }

            /// <summary>
            /// Instances in this class come from InternalLoadFromFile, which fills ints and buffer
            /// after this.
            /// </summary>
            private BinImage(string name, int width, int height)
            {
                Name = name;
                Size = new Size(width, height);
            }

            /// <summary>
            /// Converts the pixels in place between day and night colors; a call with the current
            /// mode returns at once, so the pixels are never halved or doubled twice. Transparent 0
            /// pixels stay 0 and other pixels get full alpha.
            /// </summary>
            public void ConfigureForNightMode(bool isNightMode)
            {
                if (isNightMode == IsNightMode)
                    return;

                IsNightMode = isNightMode;

                for (int i = 0; i < ints.Length; i++)
                {
                    uint argb = (uint)ints[i];
                    if (argb != 0)
                    {
                        if (IsNightMode)
                            argb = 0xFF000000 | ((argb & 0xFEFEFE) >> 1);            // night
                        else
                            argb = 0xFF000000 | ((argb & 0x7F7F7F) << 1);            // day
                    }
                    ints[i] = (int)argb;
                }
            }

            /// <summary>
            /// Public entry point; null means the file is missing, unreadable or of another format
            /// version.
            /// </summary>
            public static BinImage LoadFromFile(string name, string filepath)
            {
                return BinImage.InternalLoadFromFile(name, filepath);
            }

            /// <summary>
            /// Reads the layout int32 version, int32 width, int32 height, int32 count, count int32
            /// ARGB pixels, int32 byteCount, then byteCount raw bytes. BinaryReader reads ints
            /// little-endian. Any exception, such as a truncated file, is logged and gives null.
            /// </summary>
            private static BinImage InternalLoadFromFile(string name, string filepath)
            {
                FileStream stream = null;
                BinaryReader binaryReader = null;
                try
                {
                    stream = new FileStream(filepath, FileMode.Open, FileAccess.Read);

                    binaryReader = new BinaryReader(stream);

                    // A mismatched version gives null with a warning, so old-format files are
                    // ignored rather than misread.
                    int version = binaryReader.ReadInt32();
                    if (version != FormatVersion)
                    {
                        Log.Warn("BinImage.LoadFromFile: file is IGNORED because its version is {1}, and we're currently expecting {2}: {0}",
                                 filepath, version, BinImage.FormatVersion);
                        return null;
                    }
                    var width = binaryReader.ReadInt32();
                    var height = binaryReader.ReadInt32();
                    BinImage bimage = new BinImage(name, width, height);
                    var count = binaryReader.ReadInt32();
                    bimage.ints = new int[count];
                    // A count of 0 gives an empty ints array, and ToFrameBitBank then writes a
                    // fully transparent image.
                    for (int index = 0; index < count; ++index)
                    {
                        bimage.ints[index] = binaryReader.ReadInt32();
                    }

                    int byteCount = binaryReader.ReadInt32();
                    bimage.buffer = binaryReader.ReadBytes(byteCount);

                    return bimage;
                }
                catch (Exception ex)
                {
                    Log.Error("BinImage.LoadFromFile: {0}", filepath, ex);
                    return null;
                }
                finally
                {
                    // Both are null-checked because either constructor may have thrown before
                    // assignment.
                    if (stream != null)
                        stream.Close();
                    if (binaryReader != null)
                        binaryReader.Close();
                }
            }

            /// <summary>
            /// Writes the image into the frame's Bitbank, allocated (again when the size changed)
            /// at the image size: ints holds the ARGB pixels row by row, 0 being transparent; pixels
            /// past its end stay transparent.
            /// </summary>
            public unsafe void ToFrameBitBank(ImageSet.Frame frame)
            {
                // A null bitmap or one of another size is released and replaced; one of the same
                // size is overwritten in place.
                if (frame.Bitmap.IsNull || frame.Bitmap.Width != Size.Width || frame.Bitmap.Height != Size.Height)
                {
                    frame.Bitmap.Deallocate();
                    frame.Bitmap = new Bitmaps.Bitbank(Name, Size.Width, Size.Height);
                }
                // 4 bytes per pixel stores ARGB directly; any other size stores RGB565, with 0
                // kept as 0.
                int bpp = Bitmaps.PixelFormatByteSize;
                int index = 0;
                for (int y = 0; y < Size.Height; y++)
                {
                    // Rows start at y times Pitch, which can exceed the packed row width, while
                    // index runs through ints without gaps.
                    byte* row = (byte*)frame.Bitmap.pBits + y * frame.Bitmap.Pitch;
                    for (int x = 0; x < Size.Width; x++, index++)
                    {
                        // Pixels beyond the end of ints are written as transparent.
                        uint argb = index < ints.Length ? (uint)ints[index] : 0u;
                        if (bpp == 4)
                            ((uint*)row)[x] = argb;
                        else
                            ((ushort*)row)[x] = argb == 0 ? (ushort)0 : (ushort)AlphaBitmap.BitmapPixels.ConvertColorToRgb565(Color.FromArgb((int)argb));
                    }
                }
            }

            /// <summary>
            /// Side effect: the frame's Bitbank is refilled before the conversion, replacing
            /// whatever it held.
            /// </summary>
            public Bitmap ToBitmap(ImageSet.Frame frame)
            {
                this.ToFrameBitBank(frame);
                return ImageUtility.BitbankToBitmap(this.Name, frame.Bitmap);
            }
        }

        public static class Client
        {
            /// <summary>
            /// Fixed at false, so DownloadFromServer takes the web branch.
            /// </summary>
            public static readonly bool IsLocalServer = false;

            public static string DownloadURL;
            /// <summary>
            /// Folder address whose path goes on past "/Data/NEXRAD/"; DownloadFromServer cuts it
            /// at that marker.
            /// </summary>
            public static string lorriRo_ConusFolderURL;

            /// <summary>
            /// Root folder for the index file and the per-region subfolders.
            /// </summary>
            public static string TargetFolder;

            /// <summary>
            /// Built on first access to Regions.
            /// </summary>
            static List<Radar.Region> regions;

            /// <summary>
            /// Earliest application time for the next sync; Time.Zero lets the first call through
            /// at once.
            /// </summary>
            static Time nextSynchTime;
            /// <summary>
            /// True until the first sync that is not local-only; that sync loads just the newest
            /// frame per region.
            /// </summary>
            static bool isFirstTimeSinceStart;
            /// <summary>
            /// Set by a failed full sync so that a second failure in a row pushes the next try out
            /// to 12 minutes.
            /// </summary>
            static bool failedJustNow;

            /// <summary>
            /// MapLayer.Render draws nothing until a sync attempt has reached its index-file stage
            /// and set this.
            /// </summary>
            public static bool IsReadyToRender;

            /// <summary>
            /// Ticks of 0 mean no successful download yet; TimeSinceLastSynch and GetAgeDisplay
            /// check for that.
            /// </summary>
            public static DateTime TimeOfLastSynch;

            /// <summary>
            /// Runs before the first access to any Client member, so TargetFolder is set before
            /// regions are built.
            /// </summary>
            static Client()
            {
                DownloadURL = "http://" + AppSettings.VersionFolder + StringLookup.Lookup(26098);

                lorriRo_ConusFolderURL = "http://radar-data.example/Data/NEXRAD/conus_N0Q";

                TargetFolder = Constants.WxDataDir + "NEXRAD\\";
                nextSynchTime = Time.Zero;
                isFirstTimeSinceStart = true;
                failedJustNow = false;
                TimeOfLastSynch = new DateTime(0);
            }

            public static List<Region> Regions
            {
                get
                {
                    // The table is built on the first read and the same list is returned
                    // afterwards.
                    if (regions == null)
                        regions = InitializeRegions();
                    return regions;
                }
            }

            /// <summary>
            /// Moves the next sync to one second from now; it does not make that sync a quick one.
            /// </summary>
            public static void TriggerQuickSynch()
            {
                nextSynchTime = Time.ApplicationTime + Time.FromSeconds(1);
            }

            public static bool SynchronizeWithServer(bool localOnly, ref bool failed)
            {
                return SynchronizeWithServerInternal(localOnly, ref failed);
            }

            /// <summary>
            /// Downloads and parses the index file. The previous index is moved to ".bak" first and
            /// moved back if the download fails, so a copy stays on disk. A quick sync loads only
            /// the newest frame per region; a full one loads all frames and prunes orphan files.
            /// Returns true only after a fresh download was parsed.
            /// </summary>
            private static bool SynchronizeWithServerInternal(bool localOnly, ref bool failed)
            {
                // Calls before nextSynchTime, or while the map is not rendering, return false
                // without changing failed or any state.
                if (Time.ApplicationTime < nextSynchTime)
                    return false;
                if (!AppContext.Map.Presentation.IsRendering)
                    return false;

                Radar.Region.ResetStats();

                // Only the first sync after start is quick; a local-only sync does not clear the
                // flag.
                bool isQuick = isFirstTimeSinceStart;

                if (!localOnly)
                    isFirstTimeSinceStart = false;

                // Quick syncs are retried after 7 seconds, full ones after 2 minutes.
                nextSynchTime = Time.ApplicationTime + (isQuick ? Time.FromSeconds(7) : Time.FromMinutes(2));

                int startMsec = Environment.TickCount;

                string localInfoFile = TargetFolder + ImageIndexFileName;

                string localInfoFileOld = localInfoFile + ".bak";

                // Moving the old index aside means File.Exists(localInfoFile) below is true only
                // for a fresh download or a restored backup.
                Paths.TryMoveFile(localInfoFile, localInfoFileOld);

                bool downloaded = false;
                if (!localOnly)
                    downloaded = DownloadFromServer(DownloadURL, TargetFolder, "", ImageIndexFileName, 0L);
                else
                    failed = true;

                if (!downloaded)
                {
                    // The backup is restored so the old index can still be read.
                    Paths.TryMoveFile(localInfoFileOld, localInfoFile);
                    IsReadyToRender = true;

                    // Full sync that failed: a second failure in a row pushes the next try to 12
                    // minutes, then it returns without parsing and the regions keep their frames.
                    // Example: first failure retries after 2 minutes, second after 12.
                    if (!isQuick)
                    {
                        if (IsReadyToRender)
                        {
                            if (failedJustNow)
                                nextSynchTime = Time.ApplicationTime + Time.FromMinutes(12);

                            failedJustNow = true;

                            return false;
                        }
                    }

                    // A failed quick sync falls through and parses the restored index in full,
                    // since isQuick turns false here; a local-only run keeps it quick.
                    if (!localOnly)
                        isQuick = false;
                }
                // Reached only after a download or a fall-through, so the failure streak ends
                // here.
                failedJustNow = false;

                // No index on disk (no download and no backup) marks the sync as failed.
                if (!File.Exists(localInfoFile))
                {
                    Log.Warn("Radar::StartUnzipping: no localInfoFile={0}", localInfoFile);

                    failed = true;

                    return false;
                }

                var streamReader = new StreamReader(localInfoFile);
                string line1 = "", line2 = "";
                try
                {
                    line1 = streamReader.ReadLine();
                    // An empty file returns false; the finally block still closes the reader.
                    if (line1 == null)
                        return false;

                    int count = int.Parse(line1);
                    int percentage = 0;
                    for (int i = 0; i < count; i++)
                    {
                        line2 = streamReader.ReadLine();
                        // Example: 20 lines give 0, 5, 10 and so on up to 95. A line that is
                        // missing comes back null, so that call fails inside and returns null, and
                        // the loop goes on.
                        percentage = i * 100 / count;
                        Radar.Region.DeserializeFromTextLine(line2, isQuick, percentage, localOnly);
                    }

                    // Messages only after a download: the longer one when this sync reported
                    // delivery issues.
                    if (downloaded)
                    {
                        if (Radar.Region.IssuesReported)
                            AppContext.MapEventRouter.MessageView.AddMessage(5.0, "The list of available radar snapshot files changed, so some data needs to be cleared and obtained anew from the server; this happens periodically during software updates.");
                        else
                            AppContext.MapEventRouter.MessageView.AddMessage(2.0, "fFor the debug output:\nRadar file changed... " + count + StringLookup.Lookup(36248));
                    }
                }
                catch (Exception ex)
                {
                    // Logs up to 200 characters of what is left unread, then rethrows;
                    // UpdateImages catches it and returns false.
                    string s = streamReader.ReadToEnd();
                    if (s.Length > 200)
                        s = s.Substring(0, 200);

                    Log.ErrorLimited("Radar::StartUnzipping: failed to parse localInfoFile={0}, first={1}, last={2}, remainder start={3}", localInfoFile, line1, line2, s);
                    throw ex;
                }
                finally
                {
                    streamReader.Close();
                }

                int msecsProcessingIndexFile = Environment.TickCount - startMsec;
                DebugTimer.SetEventResult("Radar: msecs processing info file", msecsProcessingIndexFile);

                // Holds the sync until application time passes BackgroundUnzipExpiration,
                // refreshing the clock each 5 ms.
                while (Time.ApplicationTime < Radar.Region.BackgroundUnzipExpiration)
                {
                    Thread.Sleep(5);
                    Time.UpdateApplicationTime();
                }

                if (downloaded)
                {
                    // Only a downloaded index updates the sync time and its persisted copy.
                    TimeOfLastSynch = Time.UtcNow;
                    AppContext.StateStore.LastRadarUpdateTicks = TimeOfLastSynch.Ticks;
                    AppContext.StateStore.SaveIfNeeded(true);
                }

                // Set on the full parse path too, so rendering can start after a local-only sync.
                IsReadyToRender = true;
                return downloaded;
            }

            /// <summary>
            /// Time since the last successful sync. With none yet, the newest active frame's
            /// timestamp plus 5 minutes stands in; example: a frame stamped 30 minutes ago gives 25
            /// minutes. With no frames the result is 10 days, and a negative span becomes zero.
            /// </summary>
            public static TimeSpan TimeSinceLastSynch
            {
                get
                {
                    DateTime window = TimeOfLastSynch;
                    if (window.Ticks == 0L)
                    {
                        ImageSet imageSet = Radar.MapLayer.View.ActiveImages;
                        if (imageSet != null && imageSet.Frames.Count > 0 && imageSet.Frames[0] != null)
                        {
                            window = imageSet.Frames[0].TimeStampUTC;
                            window = window.AddMinutes(5.0);
                        }
                        else
                        {
                            return TimeSpan.FromDays(10.0);
                        }
                    }
                    TimeSpan timeSpan = Time.UtcNow - window;
                    if (timeSpan.TotalMilliseconds < 0.0)
                    {
                        timeSpan = new TimeSpan(0L);
                    }
                    return timeSpan;
                }
            }

            /// <summary>
            /// Opens a stream at baseUrl with its "/Data/NEXRAD/" marker, slashes included,
            /// replaced by the lowercased subfolder and file name. A baseUrl without the marker is
            /// used unchanged. The caller checks the stream for null before use.
            /// </summary>
            public static Stream DownloadFromZipStreamFromServer(string baseUrl, string targetFolder, string subFolder, string filename, long expectedByteLength)
            {
                Stream responseStream;
                WebDownloader.TryOpenStreamNoThrow(baseUrl.Replace("/Data/NEXRAD/", subFolder.ToLower() + filename), out responseStream);

                return responseStream;
            }

            /// <summary>
            /// Fetches one file into targetFolder and reports success as true. Failures and
            /// exceptions are logged and give false.
            /// </summary>
            public static bool DownloadFromServer(string baseUrl, string targetFolder, string subFolder, string filename, long expectedByteLength)
            {
                try
                {
                    if (IsLocalServer)
                    {
                        // Local mode copies from a sibling folder found by swapping the
                        // "\MapLayers\" path segment for "\downloads\"; the old target is deleted
                        // first because File.Copy throws when the target exists.
                        string sourcePath = targetFolder.Replace("\\MapLayers\\", "\\downloads\\") + filename;
                        string targetPath = targetFolder + filename;
                        if (!File.Exists(sourcePath))
                            return false;

                        if (Paths.FileExists(targetPath))
                            Paths.TryDeleteFile(targetPath);
                        File.Copy(sourcePath, targetPath);
                        return true;
                    }


                    // An address ending in "/Data/NEXRAD/" has it swapped, as in
                    // DownloadFromZipStreamFromServer; a folder address that goes on past it (the
                    // conus folder) is cut there and gets the subfolder after a slash.
                    int markerIndex = baseUrl.IndexOf("/Data/NEXRAD/");
                    string url = markerIndex >= 0 && !baseUrl.EndsWith("/Data/NEXRAD/") ? baseUrl.Substring(0, markerIndex) + "/" + subFolder.ToLower() + filename : baseUrl.Replace("/Data/NEXRAD/", subFolder.ToLower() + filename);
                    // The file is written into targetFolder under filename by WebDownloader; a
                    // false result is logged as a warning.
                    if (!WebDownloader.RefreshCachedFile(url, targetFolder, filename, null, null, false))
                        Log.Warn("Radar.Client.DownloadFromServer: failed: {0}", filename);
                    else
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Error("Radar.Client.DownloadFromServer: {0} {1} {2}, {3}", baseUrl, targetFolder, subFolder, filename, ex);
                }

                return false;
            }

        } // ~ Radar.Client

        /// <summary>
        /// Map layer that draws one region's radar frames. It keeps one View per region, picks the
        /// view to draw on each render and runs an animation through that view's frames on a 300 ms
        /// timer.
        /// </summary>
        public class MapLayer : Map.VectorLayer, IHasOpacity
        {
            /// <summary>
            /// Set by each constructor call, so the most recently built layer is the one the static
            /// members use.
            /// </summary>
            static MapLayer instance;

            public List<View> Views;
            /// <summary>
            /// Callback that receives the caption text, the value 2 and whether the layer is
            /// animating; View.Render calls it when set.
            /// </summary>
            public static Action<string, int, bool> SetTimeStampVisibility;

            lorriRo.Application.Timer timer;
            int iterationNum;
            int totalIterationCount;
            /// <summary>
            /// Frame number for each timer tick of a pass; built by Animate.
            /// </summary>
            int[] iterationOffsets;
            /// <summary>
            /// Next position in iterationOffsets.
            /// </summary>
            int iterationIndex;
            View animationView;
            /// <summary>
            /// Frame count seen when the animation started; a change makes the timer restart the
            /// animation.
            /// </summary>
            int frameCount;
            /// <summary>
            /// Stops an overlapping tick from advancing the animation while one is still running.
            /// </summary>
            bool isChangingIteration;
            /// <summary>
            /// Guards the choice of bestOuterView in Render.
            /// </summary>
            public object Lock = new object();
            /// <summary>
            /// View chosen by the last Render whose map center or zoom changed; null when no region
            /// admits the zoom.
            /// </summary>
            View bestOuterView;
            /// <summary>
            /// With previousZoom, lets Render skip the region search while the map neither moves
            /// nor zooms.
            /// </summary>
            Coordinate prevCoord;
            int previousZoom;
            internal static BitmapFont sharedSource = FontScaling.Font12Regular;
            /// <summary>
            /// Lets this layer draw even when the NexradLayer timestamps would hide it, unless
            /// NexradLayer.IsShowForced.
            /// </summary>
            public static bool IsShowForced = false;
            /// <summary>
            /// Newest frame timestamp of the last view that Render reached; MinValue before that,
            /// which keeps IsAvailable false.
            /// </summary>
            public static DateTime MostRecentTimeStamp = DateTime.MinValue;
            public static Radar.MapLayer Instance
            {
                get
                {
                    return instance;
                }
                private set
                {
                    instance = value;
                }
            }
            /// <summary>
            /// True when NexradLayer is available and its newest timestamp is at least as recent as
            /// this layer's.
            /// </summary>
            bool isOccludedByRadar;

            /// <summary>
            /// One view per radar region; the animation timer ticks every 300 ms once enabled.
            /// </summary>
            public MapLayer() : base(Map.VectorLayer.Type.Radar)
            {
                // Registers this instance for the static members before the views are built.
                Instance = this;
                Views = new List<View>();
                // One view per region, in table order; reading Client.Regions here builds the
                // table if it does not exist yet.
                foreach (Radar.Region region in Radar.Client.Regions)
                    Views.Add(new View(this, region));
                // The handler only advances frames; Animate sets the timer running.
                timer = new lorriRo.Application.Timer("RadarAnimate", 300, new EventHandler(timer_onTimer));
            }

            public bool CanInvertColors => false;

            public bool AreColorsInverted => false;

            /// <summary>
            /// Empty because CanInvertColors is false.
            /// </summary>
            public void InvertColors() { }

            public void OnOpacityFormClosed()
            {
                // Example: 5 becomes 20 and 120 becomes 100.
                Opacity = MathUtil.Clamp(Opacity, 20, 100);
            }


            public bool IsActive
            {
                get { return Enabled; }
            }

            int IHasOpacity.Opacity
            {
                get { return Opacity; }
            }
            /// <summary>
            /// Stored per map mode, so each mode keeps its own radar opacity.
            /// </summary>
            public static int Opacity
            {
                get
                {
                    return AppContext.AppSettings.Opacities.GetSettings(AppContext.Map.MapModeType).NexradOpacity;
                }
                set
                {
                    AppContext.AppSettings.Opacities.GetSettings(AppContext.Map.MapModeType).NexradOpacity = value;
                }
            }
            public string GetCaption()
            {
                return "Radar Opacity";
            }

            public int MinOpacity
            {
                get { return 0; }
            }

            public int MaxOpacity
            {
                // Upper bound 80; View.Render also caps the animation boost at 80.
                get { return 80; }
            }

            /// <summary>
            /// Stores the new opacity, ends any animation and marks the map changed so it is
            /// redrawn.
            /// </summary>
            public void SetOpacity(int opacity)
            {
                Opacity = opacity;
                if (Instance != null)
                {
                    Instance.StopAnimation();
                }
                AppContext.Map.SetMapChanged("Radar MapLayer set opacity");
            }

            /// <summary>
            /// Starts an animation of the given number of passes over the chosen view. A pass plays
            /// from the oldest frame to the newest, then holds the newest. Nothing happens before
            /// Render has chosen a view.
            /// </summary>
            public void Animate(int iterations)
            {
                if (!Radar.IsShownOnMap)
                    return;

                Log.Info("Radar.MapLayer::Animate.  Number of iterations = {0}", iterations);
                var view = this.bestOuterView;
                if (view == null)
                    return;

                this.animationView = this.bestOuterView;

                // Recorded before LoadAllFrames, which may drop frames; if it does, the first tick
                // sees another count and restarts with the remaining passes.
                this.frameCount = bestOuterView.Images.Frames.Count;
                // Older frames may still be undecoded or missing on disk; this loads or downloads
                // them first.
                animationView.Region.LoadAllFrames();
                bestOuterView.Images.CurrentFrameNumber = 0;
                totalIterationCount = iterations;
                iterationNum = 0;
                // Due time 0: the first tick fires at once, then one every 300 ms.
                timer.Change(0, 300);
                timer.Enabled = true;

                int count = bestOuterView.Images.Frames.Count;
                // Length 2 × count + 1: count zeros, then count-1 down to 0, then one more 0.
                int length = count * 2 + 1;
                if (iterationOffsets == null || iterationOffsets.Length != length)
                    iterationOffsets = new int[length];
                // The first pass starts at the second half, skipping the leading zeros.
                iterationIndex = count;

                // Example, 3 frames: offsets [0,0,0,2,1,0,0]. Starting at 3 the ticks show 2, 1,
                // 0, 0; the wrap adds a pass, then later passes show 0, 0, 0, 2, 1, 0, 0. Frame 0
                // is the newest, so each pass plays old to new and then holds the newest.
                for (int i = 0; i < count; i++)
                {
                    iterationOffsets[i] = 0;
                    iterationOffsets[i + count] = count - i - 1;
                }
                iterationOffsets[iterationOffsets.Length - 1] = 0;
            }

            /// <summary>
            /// Advances the animation by one step per tick. Example: with 5 passes asked for and 2
            /// done, a change of view or frame count restarts the animation with 3.
            /// </summary>
            void timer_onTimer(object sender, EventArgs e)
            {
                if (isChangingIteration)
                    return;

                if (bestOuterView == null)
                    return;

                if (bestOuterView != animationView || bestOuterView.Images.Frames.Count != frameCount)
                {
                    Animate(totalIterationCount - iterationNum);
                    return;
                }

                try
                {
                    isChangingIteration = true;

                    ImageSet activeImages = bestOuterView.Images;
                    int frameNum = iterationOffsets[iterationIndex];
                    iterationIndex++;

                    // The wrap counts a finished pass and stops the timer after the last one,
                    // leaving the newest frame shown.
                    if (iterationIndex >= iterationOffsets.Length)
                    {
                        iterationNum++;
                        iterationIndex = 0;
                        if (iterationNum >= totalIterationCount)
                            timer.Enabled = false;
                    }

                    // The layer change is raised only when the frame really changes, so the held
                    // frames at the end of a pass cause no redraw.
                    if (activeImages.CurrentFrameNumber != frameNum)
                    {
                        activeImages.CurrentFrameNumber = frameNum;
                        OnLayerChanged(this);
                    }
                }
                finally
                {
                    isChangingIteration = false;
                }
            }

            /// <summary>
            /// Animation needs a chosen view with at least two frames and a layer that is not
            /// hidden by the NexradLayer checks.
            /// </summary>
            public bool CanAnimate()
            {
                if ((bestOuterView == null) || (bestOuterView.Images.Frames.Count <= 1))
                    return false;

                return !IsOccludedByNexrad;
            }

            /// <summary>
            /// Does not stop the timer: it marks every pass done and moves to the last offset. The
            /// next tick shows frame 0, wraps, and the pass count, now past the total, disables the
            /// timer.
            /// </summary>
            public void StopAnimation()
            {
                // An animation that never started has no offsets, so the method returns without
                // logging.
                int[] iterationOffsets = this.iterationOffsets;

                if (iterationOffsets == null || iterationOffsets.Length == 0)
                    return;
                Log.Info("Radar.MapLayer.StopAnimation", new object[0]);
                this.iterationNum = this.totalIterationCount;
                this.iterationIndex = this.iterationOffsets.Length - 1;
            }

            public static bool IsActiveLayer
            {
                get
                {
                    return (Instance != null) && !Instance.IsOccludedByNexrad;
                }
            }

            /// <summary>
            /// True only while the timer runs and passes remain, so StopAnimation makes it false at
            /// once.
            /// </summary>
            public static bool IsAnimatingNow
            {
                get
                {
                    if ((Instance != null) && Instance.timer.Enabled)
                        return Instance.iterationNum < Instance.totalIterationCount;

                    return false;
                }
            }

            /// <summary>
            /// Hidden when the timestamps say so and this layer is not forced; otherwise it depends
            /// only on NexradLayer.IsShowForced.
            /// </summary>
            public bool IsOccludedByNexrad
            {
                get
                {
                    if (isOccludedByRadar && !IsShowForced)
                        return true;
                    return NexradLayer.IsShowForced;
                }
            }

            /// <summary>
            /// True when the newest frame is less than 4 hours old.
            /// </summary>
            public static bool IsAvailable
            {
                get
                {
                    var fourHoursAgo = Time.UtcNow - TimeSpan.FromHours(4.0);
                    return MostRecentTimeStamp.Ticks > fourHoursAgo.Ticks;
                }
            }

            /// <summary>
            /// Checks run in order: shown on map, ready to render, no diagram at low zoom. Under
            /// Lock the nearest admitted view is picked, the timestamp and occlusion refreshed, and
            /// the view drawn if its newest frame is under 2 hours old.
            /// </summary>
            public override void Render(Map map)
            {
                if (!Radar.IsShownOnMap)
                    return;

                // Refreshed before the readiness checks, so IsOccludedByNexrad is current even
                // when nothing is drawn.
                isOccludedByRadar = MostRecentTimeStamp <= NexradLayer.MostRecentTimeStamp && NexradLayer.IsAvailable;

                if (!Client.IsReadyToRender)
                    return;

                if (map.MapInfo.ZoomLevel < 10 &&
                    AviationMap.Instance.IsDiagramOrRealviewShowing)
                    return;

                lorriRo.Lock.Execute(this.Lock, "RenderRadarOverlay", () =>
                                  {
                                      Coordinate center = map.MapInfo.CenterLocation;
                                      int zoom = map.MapInfo.ZoomLevel;

                                      // The region search runs only when the map center or zoom
                                      // changed since the last search.
                                      if (center != prevCoord || map.MapInfo.ZoomLevel != previousZoom)
                                      {
                                          var candidates = new List<View>(Views.Count);
                                          foreach (var view in Views)
                                          {
                                              // Both limits are inclusive.
                                              if (zoom < view.Region.MinZoomLevel)
                                                  continue;
                                              if (zoom > view.Region.MaxZoomLevel)
                                                  continue;
                                              candidates.Add(view);
                                          }

                                          View closest = null;
                                          Distance closestDistance = Distance.MaxValue;
                                          foreach (var view in candidates)
                                          {
                                              Distance distance = view.Region.CenterCoord.FindDistance(center);
                                              // Equal distances keep the earlier view, so table
                                              // order breaks ties.
                                              if (distance._QuarterFeet >= closestDistance._QuarterFeet)
                                                  continue;
                                              closestDistance = distance;
                                              closest = view;
                                          }

                                          previousZoom = map.MapInfo.ZoomLevel;
                                          bestOuterView = closest;
                                          prevCoord = center;
                                      }

                                      // With no view or no frames nothing is drawn and
                                      // MostRecentTimeStamp keeps its last value.
                                      if (bestOuterView == null || bestOuterView.Region.Images.Frames.Count <= 0)
                                          return;

                                      // Frame 0 is treated as the newest frame.
                                      MostRecentTimeStamp = bestOuterView.Region.Images.Frames[0].TimeStampUTC;
                                      isOccludedByRadar = MostRecentTimeStamp <= NexradLayer.MostRecentTimeStamp && NexradLayer.IsAvailable;

                                      if (IsOccludedByNexrad)
                                          return;

                                      // Frames older than 2 hours are not drawn.
                                      if ((Time.UtcNow - MostRecentTimeStamp).TotalHours > 2.0)
                                          return;

                                      bestOuterView.Render(map);
                                  });


            }

            /// <summary>
            /// Pairs the layer with one region and draws that region's current frame.
            /// </summary>
            public class View
            {
                private Radar.MapLayer layer;
                public Radar.Region Region;
                internal static BitmapFont viewSource = FontScaling.Font12Regular;
                /// <summary>
                /// Images of the last view whose Render ran; TimeSinceLastSynch reads it when no
                /// sync time is recorded.
                /// </summary>
                public static ImageSet ActiveImages;
                /// <summary>
                /// Shared buffers reused by RenderRadarBounds on every call.
                /// </summary>
                private static Point[] cornerPoints = new Point[4];
                private static Coordinate[] cornerCoords = new Coordinate[4];

                public ImageSet Images
                {
                    // Reads through the region, so a frame list swapped by DeserializeFromTextLine
                    // is seen here at once.
                    get { return this.Region.Images; }
                }

                public View(Radar.MapLayer layer, Radar.Region region)
                {
                    this.layer = layer;
                    this.Region = region;
                }

                public override string ToString()
                {
                    return StringLookup.Lookup(25797) + this.Region.ToString() + StringLookup.Lookup(36248);
                }

                public static Action<string, int, bool> SetTimeStampVisibility
                {
                    get { return Radar.MapLayer.SetTimeStampVisibility; }
                }

                /// <summary>
                /// Draws the current frame onto the map base image and updates the caption. The
                /// frame is fitted between the projected top-left and bottom-right corners, scaled
                /// by the ratio of screen diagonal to image diagonal and rotated with the map.
                /// </summary>
                public void Render(Map map)
                {
                    // Set before the null check, so it names these images even when nothing is
                    // drawn.
                    ActiveImages = Images;
                    if (Images == null)
                        return;

                    lorriRo.Lock.Execute(this.Region.Lock, StringLookup.Lookup(25803), () =>
                    {
                        var frame = Images.CurrentFrame;
                        if (frame == null)
                            return;

                        // Converts a BinImage frame to a Bitbank when needed, including after a
                        // night-mode change.
                        frame.PrepareBitmapToRender();

                        int width = frame.Bitmap.Width;
                        int height = frame.Bitmap.Height;

                        var topLeft = new Coordinate(Region.MaxCoord.Latitude, Region.MinCoord.Longitude);
                        int x1, y1;
                        map.Projection.CoordToScreenXY_Precise(topLeft, out x1, out y1);

                        var bottomRight = new Coordinate(Region.MinCoord.Latitude, Region.MaxCoord.Longitude);
                        int x2, y2;
                        map.Projection.CoordToScreenXY_Precise(bottomRight, out x2, out y2);

                        int x3, y3;
                        map.Projection.CoordToScreenXY_Precise(Region.MaxCoord, out x3, out y3);

                        int x4, y4;
                        map.Projection.CoordToScreenXY_Precise(Region.MinCoord, out x4, out y4);

                        int minX = MathUtil.Min(x1, x3, x4, x2);
                        int maxX = MathUtil.Max(x1, x3, x4, x2);
                        int minY = MathUtil.Min(y1, y3, y4, y2);
                        int maxY = MathUtil.Max(y1, y3, y4, y2);

                        // Drawing happens only when the bounding box of the four projected corners
                        // overlaps the screen.
                        if (maxX >= 0 && maxY >= 0 && minX < Constants.Width && minY < Constants.Height)
                        {
                            int centerX = (x2 + x1) / 2;
                            int centerY = (y2 + y1) / 2;

                            double screenDiagonal = MathUtil.DistanceBetweenPoints((double)x1, (double)y1, (double)x2, (double)y2);
                            double imageDiagonal = Math.Sqrt((double)(width * width + height * height));
                            // Example: a 1000 by 750 image has a diagonal of 1250; a screen
                            // diagonal of 500 gives a scale of 0.4.
                            double scale = screenDiagonal / imageDiagonal;

                            topLeft.FindDistance(bottomRight);
                            topLeft.FindDistance(Region.MinCoord);
                            topLeft.FindDistance(Region.MaxCoord);

                            Bitmap baseImage = map.ImageManager.BaseImage;
                            // Only the pointer and stride are kept; the pixels are written through
                            // that pointer before UnlockBits.
                            BitmapData data = baseImage.LockBits(new Rectangle(0, 0, baseImage.Width, baseImage.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                            var target = default(Bitmaps.Bitbank);
                            // The Bitbank only wraps the locked base-image memory; it owns nothing
                            // and is not released.
                            target.pBits = data.Scan0;
                            target.Width = data.Width;
                            target.Height = data.Height;
                            target.Pitch = data.Stride;
                            target.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                            var sourceRect = new Rectangle(0, 0, width, height);
                            var sourceCenter = new Point(width / 2, height / 2);
                            var targetCenter = new Point(centerX, centerY);
                            double rotation = map.MapInfo.Rotation.InRadians();

                            // While the map pans the lock is still taken and released but nothing
                            // is blended.
                            if (!map.isPanningMap)
                            {
                                uint opacity = (uint)Radar.MapLayer.Opacity;
                                // Example: opacity 40 becomes 60 while animating, and 70 is capped
                                // at 80.
                                if (Radar.MapLayer.IsAnimatingNow)
                                    opacity = (uint)MathUtil.Clamp((long)(opacity + 20u), 0L, 80L);

                                ImageUtility.RotateZoomTransparentBlend(frame.Bitmap, sourceCenter, sourceRect, target, targetCenter, rotation, scale, 0u, opacity);
                            }
                            baseImage.UnlockBits(data);
                        }

                        // The caption text shows whether the layer is animating, whether it can
                        // animate, and the age of the current frame.
                        string caption = (Radar.MapLayer.IsAnimatingNow
                                             ? StringLookup.Lookup(26372)
                                             : StringLookup.Lookup(26419) + (Radar.MapLayer.Instance.CanAnimate() ? StringLookup.Lookup(38036) : ""))
                                         + StringLookup.Lookup(46321)
                                         + GetAgeDisplay(Images.CurrentFrame.TimeStampUTC);

                        if (SetTimeStampVisibility != null)
                            SetTimeStampVisibility.Invoke(caption, 2, Radar.MapLayer.IsAnimatingNow);

                        // Set whenever the lock body gets this far, even when the region was off
                        // screen.
                        AppContext.MapEventRouter.RadarRendered = true;
                    });
                }

                /// <summary>
                /// Draws a closed red outline, 2 pixels wide, around the given bounds. The corners
                /// go around the rectangle in order, so the lines do not cross.
                /// </summary>
                public static void RenderRadarBounds(GeoRectangle bounds, Map map)
                {
                    cornerCoords[0] = bounds.MinCoordinate;
                    cornerCoords[1] = new Coordinate(bounds.MaxCoordinate.Latitude, bounds.MinCoordinate.Longitude);
                    cornerCoords[2] = bounds.MaxCoordinate;
                    cornerCoords[3] = new Coordinate(bounds.MinCoordinate.Latitude, bounds.MaxCoordinate.Longitude);

                    Bitmap baseImage = map.ImageManager.BaseImage;
                    BitmapData data = baseImage.LockBits(new Rectangle(0, 0, baseImage.Width, baseImage.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    Map.Drawing.FastGeopointArraytoPointArray(cornerCoords, ref cornerPoints, map.Projection);
                    ImageUtility.DrawLines(data, ImageUtility.Color565.Red, cornerPoints, 2, true);
                    baseImage.UnlockBits(data);
                }

                /// <summary>
                /// Shows the current frame's time and age in minutes. While animating, or before
                /// any sync, that is the frame's own timestamp and now minus it. Otherwise the sync
                /// time is shown and the age is the newest-to-current gap plus the time since sync;
                /// example: the newest frame, synced 3 minutes ago, shows 3 minutes.
                /// </summary>
                public string GetAgeDisplay(DateTime timestamp)
                {
                    TimeSpan frameAge = Images.Frames[0].TimeStampUTC - timestamp;
                    TimeSpan sinceSynch = Time.UtcNow - Radar.Client.TimeOfLastSynch;
                    bool useTimestamp = Radar.MapLayer.IsAnimatingNow || Radar.Client.TimeOfLastSynch.Ticks == 0L;
                    TimeSpan age = useTimestamp ? Time.UtcNow - timestamp : frameAge + sinceSynch;
                    DateTime shownTime = useTimestamp ? timestamp : Radar.Client.TimeOfLastSynch;

                    return shownTime.ToString(StringLookup.Lookup(6430), AppContext.DateFormat) + StringLookup.Lookup(26406)
                           + age.TotalMinutes.ToString(StringLookup.Lookup(26410)) + StringLookup.Lookup(26413);
                }
            } // ~Radar.MapLayer.View

        } // ~Radar.MapLayer

        /// <summary>
        /// Named list of frames kept newest first, with an index to the frame being shown; also
        /// holds the static filters used when loading frames.
        /// </summary>
        public class ImageSet
        {
            const int initialBufferWidth = 1048576;
            const int initialBufferSize = 2097152;
            public string BaseName;
            public List<ImageSet.Frame> Frames;
            public int CurrentFrameNumber;
            /// <summary>
            /// Scratch buffer for the blur, shared by all images and grown when too small.
            /// </summary>
            static IntPtr defaultsMemBlock;
            static int defaultsMemBlockSize;
            public static int FileFormatVersion = 1001;
            /// <summary>
            /// Source of the random color jitter in average, so blurred output can differ from run
            /// to run.
            /// </summary>
            private static Random randomNumber = new Random();

            /// <summary>
            /// Shrinks a 32-bit image by an integer factor, keeping for each block the pixel with
            /// the highest priority. Sizes use integer division, so a 101 by 50 image at factor 2
            /// becomes 50 by 25 and the last column is lost. Rows are indexed by width, not Pitch,
            /// and the source bitmap is released, so callers must use the returned one.
            /// </summary>
            public static unsafe Bitmaps.Bitbank ScaleDownImage(Bitmaps.Bitbank bitmap, int scaleDownFactor)
            {
                int origWidth = bitmap.Width;
                int width = origWidth / scaleDownFactor;
                int height = bitmap.Height / scaleDownFactor;
                var resultFrame = new Bitmaps.Bitbank("ScaleDown", width, height);
                var origSource = (uint*)bitmap.pBits;
                var resultSource = (uint*)resultFrame.pBits;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int resultIndex = y * width + x;
                        int origIndex = (y * scaleDownFactor) * origWidth + (x * scaleDownFactor);

                        // A block whose top-left source pixel is transparent gives a transparent
                        // result, whatever else the block holds.
                        if (origSource[origIndex] == 0)
                        {
                            resultSource[resultIndex] = 0;
                            continue;
                        }

                        Color finalColor = Color.FromArgb(0);
                        int priority = 0;
                        for (int ry = 0; ry < scaleDownFactor; ry++)
                        {
                            for (int rx = 0; rx < scaleDownFactor; rx++)
                            {
                                int tempPriority = 0;
                                Color tempColor = Color.FromArgb((int)origSource[(y * scaleDownFactor + ry) * origWidth + (x * scaleDownFactor + rx)]);
                                // Example priorities: (200,50,120) is 6, (200,50,50) is 4,
                                // (200,100,50) is 3, (200,200,50) is 2, (100,100,x) is 1. A
                                // priority-0 pixel is never picked, so a block with none above 0
                                // gives 0.
                                if (tempColor.R > 160)
                                {
                                    if (tempColor.B > 100)
                                        tempPriority = tempColor.G > 40 ? 6 : 5;
                                    else if (tempColor.G > 80)
                                        tempPriority = tempColor.G > 160 ? 2 : 3;
                                    else
                                        tempPriority = 4;
                                }
                                else if (tempColor.G > 60)
                                    tempPriority = 1;

                                // Strictly greater: equal priorities keep the first pixel met in
                                // row order.
                                if (tempPriority > priority)
                                {
                                    finalColor = tempColor;
                                    priority = tempPriority;
                                }
                            }
                        }

                        resultSource[resultIndex] = (uint)finalColor.ToArgb();
                    }
                }

                bitmap.Deallocate();
                return resultFrame;
            }

            public Frame CurrentFrame
            {
                get
                {
                    // An empty list gives null, which View.Render treats as nothing to draw.
                    if (Frames.Count == 0)
                        return null;
                    return Frames[this.CurrentFrameNumber];
                }
            }

            public bool IsFinalFrame
            {
                get
                {
                    return this.CurrentFrameNumber >= this.Frames.Count;
                }
            }

            public Frame FindFrame(string suffix)
            {
                foreach (var frame in Frames)
                {
                    if (frame.Suffix == suffix)
                        return frame;
                }
                return null;
            }

            /// <summary>
            /// Keeps the list newest first: the frame goes before the first frame that is not
            /// newer. Example: frames at 30 and 10, inserting 20, gives 30, 20, 10; an equal
            /// timestamp goes before the existing frame.
            /// </summary>
            public void InsertFrame(Frame frame)
            {
                for (int index = 0; index < Frames.Count; index++)
                {
                    if (frame.TimeStampUTC.Ticks >= Frames[index].TimeStampUTC.Ticks)
                    {
                        Frames.Insert(index, frame);
                        return;
                    }
                }
                Frames.Add(frame);
            }

            public void ResetFrame()
            {
                CurrentFrameNumber = 0;
            }

            /// <summary>
            /// Base name, a looked-up separator, the suffix and a looked-up extension;
            /// DeserializeFromTextLine and LoadAllFrames build local paths from it.
            /// </summary>
            public string GetFileName(Frame frame)
            {
                return BaseName + StringLookup.Lookup(54255) + frame.Suffix + StringLookup.Lookup(26469);
            }

            public void DeleteFrameImage(string baseFolder, Frame frame)
            {
                Paths.TryDeleteFile(baseFolder + BaseName + "\\" + GetFileName(frame));
            }

            /// <summary>
            /// Returns the frame nearest a time, with the list newest first. A time at or after the
            /// newest gives 0, and one before every frame gives the oldest. An empty list gives -1.
            /// Example, frames at 30, 20 and 10: time 14 gives 2, and time 16 gives 1 because the
            /// newer frame's gap of 4 is smaller than 6.
            /// </summary>
            public int GetFrameForTime(DateTime dateTime)
            {
                if (Frames.Count == 0)
                    return -1;

                long ticks = dateTime.Ticks;
                if (ticks >= Frames[0].TimeStampUTC.Ticks)
                    return 0;

                long bestDiff = long.MaxValue;
                for (int index = 0; index < Frames.Count; index++)
                {
                    long diff = ticks - Frames[index].TimeStampUTC.Ticks;
                    if (diff <= 0L)
                    {
                        bestDiff = -diff;
                        continue;
                    }

                    // Equal gaps choose the newer frame.
                    if (diff >= bestDiff)
                        return index - 1;
                    return index;
                }

                return Frames.Count - 1;
            }

            public ImageSet(string baseName)
            {
                BaseName = baseName;
                Frames = new List<Frame>();
                CurrentFrameNumber = 0;
            }

            public override string ToString()
            {
                return "ImageSet=" + this.BaseName + ", FrameCount=" + this.Frames.Count + StringLookup.Lookup(36248);
            }

            /// <summary>
            /// Clears the background colors listed in FilterPixel; LoadBitmap calls it only when
            /// filtering is asked for.
            /// </summary>
            public static void FilterPixels(Bitmaps.Bitbank src)
            {
                FilterPixel(src);
            }

            /// <summary>
            /// Turns opaque black into transparent 0 and leaves every other pixel as it is. Rows
            /// are indexed by width, so 32-bit pixels with no row padding are assumed.
            /// </summary>
            private static unsafe void KeepEchosOnly(Bitmaps.Bitbank src)
            {
                const int black = -16777216;
                int width = src.Width;
                int height = src.Height;
                uint* numPtr = (uint*)src.pBits;
                for (int row = 0; row < height; ++row)
                {
                    int pixelIndex = row * width;
                    for (int column = 0; column < width; ++column)
                    {
                        if ((int)numPtr[pixelIndex] == black)
                            numPtr[pixelIndex] = 0U;
                        ++pixelIndex;
                    }
                }
            }

            /// <summary>
            /// Clears nonzero pixels that are strongly blue: blue over 160 with red under 100 or
            /// green over 100. With blue of at least 99 it also clears exact matches of six opaque
            /// colors. Example: (50,50,200) is cleared, (200,50,200) is kept, and (153,153,102)
            /// matches olive and is cleared.
            /// </summary>
            private static unsafe void FilterPixel(Bitmaps.Bitbank src)
            {
                var width = src.Width;
                int height = src.Height;
                uint grey = (uint)Color.FromArgb(100, 100, 100).ToArgb();
                uint olive = (uint)Color.FromArgb(153, 153, 102).ToArgb();
                uint paleYellow = (uint)Color.FromArgb(204, 204, 153).ToArgb();
                uint darkPurple = (uint)Color.FromArgb(102, 51, 102).ToArgb();
                uint purple = (uint)Color.FromArgb(153, 102, 153).ToArgb();
                uint lightPurple = (uint)Color.FromArgb(204, 153, 204).ToArgb();
                uint* numPtr = (uint*)src.pBits;
                for (int row = 0; row < height; ++row)
                {
                    int pixelIndex = row * width;
                    for (int column = 0; column < width; ++column)
                    {
                        uint pixel = numPtr[pixelIndex];
                        if (pixel != 0U)
                        {
                            Color color = Color.FromArgb((int)pixel);
                            if (color.B > 160 && (color.R < 100 || color.G > 100))
                            {
                                numPtr[pixelIndex] = 0U;
                            }
                            else if (color.B >= 99)
                            {
                                if (pixel == grey || pixel == olive || pixel == paleYellow ||
                                    pixel == darkPurple || pixel == purple || pixel == lightPurple)
                                    numPtr[pixelIndex] = 0U;
                            }
                        }
                        ++pixelIndex;
                    }
                }
            }

            public static void BlurImage(Bitmaps.Bitbank src)
            {
                _BlurImage(src);
            }

            /// <summary>
            /// Smooths the image in two passes, source to scratch then scratch back to source, so
            /// the result ends in src. Example: a 400 by 300 image needs 120000 pixels and gets a
            /// buffer of 180000, so small size changes do not reallocate. Exceptions are logged and
            /// leave src partly or fully unchanged.
            /// </summary>
            public static void _BlurImage(Bitmaps.Bitbank src)
            {
                try
                {
                    int width = src.Width;
                    int height = src.Height;
                    int pixelCount = width * height;
                    if ((defaultsMemBlock == IntPtr.Zero) || (defaultsMemBlockSize < pixelCount))
                    {
                        if (!(defaultsMemBlock == IntPtr.Zero))
                            Platform.MemoryManager.DeAllocateMemBlock(defaultsMemBlock, defaultsMemBlockSize);
                        defaultsMemBlockSize = (int)(pixelCount * 1.5);
                        defaultsMemBlock = Platform.MemoryManager.VirtualAllocAndLockWrap(defaultsMemBlockSize * Bitmaps.PixelFormatByteSize, "BlurImage");
                    }
                    BlurImage(src.pBits, defaultsMemBlock, height, width);
                    BlurImage(defaultsMemBlock, src.pBits, height, width);
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("BlurImage: w={0}, h={1}, {2}", src.Width, src.Height, ex);
                }
            }

            /// <summary>
            /// Transparent interior pixels stay 0 and others get the weighted 3x3 result from
            /// average. The outer ring of rows and columns is set to 0 in the target. Rows are
            /// indexed by width, so 32-bit pixels with no row padding are assumed.
            /// </summary>
            private static unsafe void BlurImage(IntPtr source, IntPtr target, int height, int width)
            {
                uint* sp = (uint*)source;
                uint* tp = (uint*)target;
                for (int y = 1; y < height - 1; y++)
                {
                    for (int x = 1; x < width - 1; x++)
                    {
                        var idx = y * width + x;
                        uint color = 0;
                        if (sp[idx] != 0)
                        {
                            // Index of the top-left neighbour of the 3x3 block; average reads rows
                            // topLeftIdx, topLeftIdx+width and topLeftIdx+2*width.
                            int topLeftIdx = idx - width - 1;
                            color = average(sp, topLeftIdx, width);
                        }

                        tp[idx] = color;
                    }
                }

                int lastRow = (height - 1) * width;
                for (int x = 0; x < width; x++)
                {
                    tp[x] = 0;
                    tp[lastRow + x] = 0;
                }

                int lastColumn = width - 1;
                for (int y = 1; y < height - 1; y++)
                {
                    int row = y * width;
                    tp[row] = 0;
                    tp[row + lastColumn] = 0;
                }
            }

            /// <summary>
            /// Weighted 3x3 mean whose weights depend on the center color; each set sums to 512
            /// (&gt;&gt;9) or 256 (&gt;&gt;8), so a flat area keeps its color. Transparent
            /// neighbours add 0 and darken edges. Example: center (200,100,30) with all neighbours
            /// 0 gives red 428×200&gt;&gt;9 = 167, stored as 164. The output is always opaque, with
            /// each channel's low two bits cleared.
            /// </summary>
            private static unsafe uint average(uint* bmp, int idx, int rowSize)
            {
                Color topLeft = Color.FromArgb((int)bmp[idx]);
                Color top = Color.FromArgb((int)bmp[idx + 1]);
                Color topRight = Color.FromArgb((int)bmp[idx + 2]);

                idx += rowSize;
                Color left = Color.FromArgb((int)bmp[idx]);
                Color avg = Color.FromArgb((int)bmp[idx + 1]);
                Color right = Color.FromArgb((int)bmp[idx + 2]);

                idx += rowSize;
                Color bottomLeft = Color.FromArgb((int)bmp[idx]);
                Color bottom = Color.FromArgb((int)bmp[idx + 1]);
                Color bottomRight = Color.FromArgb((int)bmp[idx + 2]);

                // Centers with green over 140 get green lowered by 0 to 29 and, below 230, blue
                // raised by 0 to 23.
                if (avg.G > 140)
                {
                    int newG = avg.G - randomNumber.Next(30);
                    int newB = avg.B;

                    if (newB < 230)
                        newB += randomNumber.Next(24);
                    avg = Color.FromArgb(avg.R, newG, newB);
                }

                int newRed = 0, newGreen = 0, newBlue = 0;
                if (avg.R > 100)
                {
                    // Red-green centers with little blue (yellow-like) keep green and blue less
                    // dominant at the center (144 of 256) than red (400 of 512).
                    if (avg.G > 100 && avg.B < 60)
                    {
                        newRed = (
                                   (12 * topLeft.R)
                                 + (16 * top.R)
                                 + (12 * topRight.R)
                                 + (16 * left.R)
                                 + (400 * avg.R)
                                 + (16 * right.R)
                                 + (12 * bottomLeft.R)
                                 + (16 * bottom.R)
                                 + (12 * bottomRight.R)
                                 ) >> 9;

                        newGreen = (
                                     (12 * topLeft.G)
                                   + (16 * top.G)
                                   + (12 * topRight.G)
                                   + (16 * left.G)
                                   + (144 * avg.G)
                                   + (16 * right.G)
                                   + (12 * bottomLeft.G)
                                   + (16 * bottom.G)
                                   + (12 * bottomRight.G)
                                   ) >> 8;

                        newBlue = (
                                    (12 * topLeft.B)
                                  + (16 * top.B)
                                  + (12 * topRight.B)
                                  + (16 * left.B)
                                  + (144 * avg.B)
                                  + (16 * right.B)
                                  + (12 * bottomLeft.B)
                                  + (16 * bottom.B)
                                  + (12 * bottomRight.B)
                                  ) >> 8;
                    }
                    else
                    {
                        newRed = (
                                   (9 * topLeft.R)
                                 + (12 * top.R)
                                 + (9 * topRight.R)
                                 + (12 * left.R)
                                 + (428 * avg.R)
                                 + (12 * right.R)
                                 + (9 * bottomLeft.R)
                                 + (12 * bottom.R)
                                 + (9 * bottomRight.R)
                                 ) >> 9;

                        newGreen = (
                                     (9 * topLeft.G)
                                   + (12 * top.G)
                                   + (9 * topRight.G)
                                   + (12 * left.G)
                                   + (428 * avg.G)
                                   + (12 * right.G)
                                   + (9 * bottomLeft.G)
                                   + (12 * bottom.G)
                                   + (9 * bottomRight.G)
                                   ) >> 9;

                        newBlue = (
                                    (9 * topLeft.B)
                                  + (12 * top.B)
                                  + (9 * topRight.B)
                                  + (12 * left.B)
                                  + (428 * avg.B)
                                  + (12 * right.B)
                                  + (9 * bottomLeft.B)
                                  + (12 * bottom.B)
                                  + (9 * bottomRight.B)
                                  ) >> 9;
                    }
                }
                else
                {
                    newRed = (
                               (24 * topLeft.R)
                             + (32 * top.R)
                             + (24 * topRight.R)
                             + (32 * left.R)
                             + (32 * avg.R)
                             + (32 * right.R)
                             + (24 * bottomLeft.R)
                             + (32 * bottom.R)
                             + (24 * bottomRight.R)
                             ) >> 8;

                    newGreen = (
                                 (18 * topLeft.G)
                               + (24 * top.G)
                               + (18 * topRight.G)
                               + (24 * left.G)
                               + (88 * avg.G)
                               + (24 * right.G)
                               + (18 * bottomLeft.G)
                               + (24 * bottom.G)
                               + (18 * bottomRight.G)
                               ) >> 8;

                    newBlue = (
                                (24 * topLeft.B)
                              + (32 * top.B)
                              + (24 * topRight.B)
                              + (32 * left.B)
                              + (32 * avg.B)
                              + (32 * right.B)
                              + (24 * bottomLeft.B)
                              + (32 * bottom.B)
                              + (24 * bottomRight.B)
                              ) >> 8;

                    // Very dark results of the low-red branch are lifted to a fixed green of 96,
                    // so faint echoes stay visible.
                    if (newGreen < 69 && newRed < 42 && newBlue < 42)
                        newGreen = 96;
                }

                // Clearing the low two bits limits each channel to multiples of 4; example: 203
                // becomes 200.
                newRed = newRed >> 2 << 2;
                newGreen = newGreen >> 2 << 2;
                newBlue = newBlue >> 2 << 2;

                Color newColor = Color.FromArgb(newRed, newGreen, newBlue);
                return (uint)newColor.ToArgb();
            }


            /// <summary>
            /// One snapshot: a suffix, a timestamp parsed from it and pixels held either as a
            /// Bitbank or as a BinImage.
            /// </summary>
            public class Frame
            {
                public string Suffix;
                public DateTime TimeStampUTC;

                public Bitmaps.Bitbank Bitmap;

                public Radar.BinImage BinImage;

                /// <summary>
                /// Either pixel source counts, so a BinImage frame is valid before it has been
                /// converted.
                /// </summary>
                public bool IsBitmapValid
                {
                    get { return Bitmap.pBits != IntPtr.Zero || BinImage != null; }
                }

                /// <summary>
                /// Converts a BinImage into the Bitbank when none exists yet or the night mode
                /// changed. The BinImage colors are shifted in place first, so the Bitbank matches
                /// the current mode. Returns whether the Bitbank now holds pixels; frames loaded
                /// from an image file are only checked.
                /// </summary>
                public bool PrepareBitmapToRender()
                {
                    if (BinImage != null)
                    {
                        if (Bitmap.pBits == IntPtr.Zero ||
                            AppContext.IsNightMode != BinImage.IsNightMode)
                        {
                            BinImage.ConfigureForNightMode(AppContext.IsNightMode);
                            int startMsec = Environment.TickCount;
                            BinImage.ToFrameBitBank(this);
                            int diff = Environment.TickCount - startMsec;
                            DebugTimer.SetEventResult("Radar binimg2bmp", diff);
                        }
                    }
                    return Bitmap.pBits != IntPtr.Zero;
                }

                public Frame(string suffix)
                {
                    Suffix = suffix;
                    // The suffix is parsed as a timestamp and shifted by timeOffset.
                    TimeStampUTC = ParseDateTime(suffix, timeOffset);
                }

                public override string ToString()
                {
                    if (IsBitmapValid)
                        return "Frame=" + this.Suffix + (Bitmap.pBits != IntPtr.Zero ? ", Bitmap" : "") + StringLookup.Lookup(36248);

                    return StringLookup.Lookup(26511) + this.Suffix + StringLookup.Lookup(36248);
                }

                /// <summary>
                /// Reads year from characters 0-3, month 4-5, day 6-7, hour 9-10 and minute 11-12,
                /// skipping character 8, with seconds 0, then adds offset. A suffix that does not
                /// parse gives the current UTC time, which sorts it as newest.
                /// </summary>
                public static DateTime ParseDateTime(string dateStr, TimeSpan offset)
                {
                    try
                    {
                        int year = int.Parse(dateStr.Substring(0, 4));
                        int month = int.Parse(dateStr.Substring(4, 2));
                        int day = int.Parse(dateStr.Substring(6, 2));
                        int hour = int.Parse(dateStr.Substring(9, 2));
                        int min = int.Parse(dateStr.Substring(11, 2));
                        return new DateTime(year, month, day, hour, min, 0) + offset;
                    }
                    catch
                    {
                    }

                    return Time.UtcNow;
                }

                /// <summary>
                /// Loads one file into this frame: extensions matching the two looked-up strings go
                /// through Bitmaps.LoadFromFile into a Bitbank, and anything else is read as a
                /// BinImage. With filterAndBlur the frame is converted, filtered, optionally shrunk
                /// and blurred; otherwise only opaque black is cleared. Exceptions give false, and
                /// callers also check IsBitmapValid.
                /// </summary>
                public bool LoadBitmap(string filepath, bool filterAndBlur, int scaleDownFactor, out Size origSize)
                {
                    origSize = default(Size);

                    try
                    {
                        if (filepath.EndsWith(StringLookup.Lookup(26524)) ||
                            filepath.EndsWith(StringLookup.Lookup(45478)))
                        {
                            // The decoded bitmap is copied into a Bitbank and disposed at the end
                            // of the using block.
                            using (Bitmap bitmap = Bitmaps.LoadFromFile(filepath))
                            {
                                if (bitmap == null)
                                    return false;

                                this.Bitmap = ImageUtility.BitmapToBitbank(StringLookup.Lookup(26593), bitmap);
                                origSize = new Size(this.Bitmap.Width, this.Bitmap.Height);
                            }
                        }
                        else
                        {
                            this.BinImage = Radar.BinImage.LoadFromFile(Suffix, filepath);
                            // When LoadFromFile returns null, reading Size throws and the catch
                            // below returns false.
                            origSize = this.BinImage.Size;
                        }

                        if (filterAndBlur)
                        {
                            this.PrepareBitmapToRender();
                            Radar.ImageSet.FilterPixels(this.Bitmap);
                            if (scaleDownFactor > 1)
                                this.Bitmap = Radar.ImageSet.ScaleDownImage(this.Bitmap, scaleDownFactor);
                            Radar.ImageSet.BlurImage(this.Bitmap);
                        }
                        else
                        {
                            Radar.ImageSet.KeepEchosOnly(this.Bitmap);
                        }

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }

                /// <summary>
                /// Added to every parsed timestamp; set to 10 minutes in the static constructor, so
                /// TimeStampUTC is 10 minutes later than the time written in the suffix.
                /// </summary>
                static TimeSpan timeOffset;

                static Frame()
                {
                    timeOffset = TimeSpan.FromMinutes(10);
                }

            } // ~Radar.Frame

        } // ~Radar.ImageSet

    } // ~Radar

} // ~lorriRo
