using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using lorriRo.Updating;
using lorriRo.Core.Licensing;

using ICSharpCode.SharpZipLib.Zip;
using lorriRo.DialogForms;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Core;



namespace lorriRo.Utils
{
    public static class Downloader
    {
        // Typically, in other applications, I prefer to throw my own specialized exceptions when such conditions occur, in this class however, it is my preference to return false and eat the exception that they cause.
        // For example, if you attempt to download licensing information via UserLicense class, and that fails for ANY reason that the licensing later checks will catch it and fall back on unlicensed mode.
        // So rather than creating our own exception types and dealing with them, or relying on WebExceptions from the implementation, we'll just do auto-deteremined behaviour here and let other code detect the problem.
        public static bool ThrowExceptionByDefault = false;
        /// <summary>
        /// The overloads without an explicit flag use this value. While it is false they return the
        /// live network stream, which the caller must close.
        /// </summary>
        public static bool DownloadIntoMemoryStreamDefault = false;

        public static bool DownloadLicenseFromServer(string url, string lorriRoSerialNumber, out UserLicense license)
        {
            license = null;

            string requestUrl = url;
            Stream lis;

            if (Downloader.DownloadFileStreamIntoMemory(requestUrl, out lis))
            {
                // The data was read fully into memory first, so Load never sees a stream cut off
                // by a network failure. Any failure leaves license null and returns false.
                if (lorriRo.Core.Licensing.UserLicense.Load(lis, out license)) return true;
            }
            return false;
        }

        // Download a proper stream object with the online data, so that we can AVOID double-caching it (as it would be if we used a 'copy' operation just to get it over to a MemoryStream), and so that we don't end up with half a stream from DownloadData exceptions/aborts etc.
        // We dont know the length of the stream until it arrives here, but usually this will be small and this a non-issue anyway.

        // ---------------- STREAM HANDLING ----------------
        #region Stream Handling
        // NOTE: THE CALLER MUST CLOSE ALL THE STREAMS RESULTING FROM THIS FUNCTION... :-)
        public static Stream DownloadFileStream(string url, bool throwException)
        {
            int dummyLength;
            return Downloader.DownloadFileStream(url, out dummyLength, throwException);
        }
        public static Stream DownloadFileStream(string url)
        {
            int dummyLength;
            return Downloader.DownloadFileStream(url, out dummyLength, Downloader.ThrowExceptionByDefault);
        }

        public static bool DownloadFileStream(string url, out Stream stream, bool throwExceptions)
        {
            int dummyLength;
            stream = Downloader.DownloadFileStream(url, out dummyLength, throwExceptions);
            return stream != null;
        }
        public static bool DownloadFileStream(string url, out Stream stream)
        {
            int dummyLength;
            stream = Downloader.DownloadFileStream(url, out dummyLength, Downloader.ThrowExceptionByDefault);
            return stream != null;
        }
        public static bool DownloadFileStreamIntoMemory(string url, out Stream stream)
        {
            int dummyLength;
            stream = Downloader.DownloadFileStream(url, out dummyLength, Downloader.ThrowExceptionByDefault, true);
            return stream != null;
        }

        public static Stream DownloadFileStream(string url, out int length, bool throwException)
        {
            return Downloader.DownloadFileStream(url, out length, throwException, Downloader.DownloadIntoMemoryStreamDefault);
        }
        // This function automatically handles extracting the proper length from the HTTP response (which may be chunked), and also provides the option of returning a MEMORYSTREAM object which is already fully loaded and thus wont be a forced read/download when you access it.
        public static Stream DownloadFileStream(string url, out int length, bool throwException, bool downloadIntoMemoryStream)
        {
            //
            // WARNING: DO NOT USE WebClient::OpenRead() method, as it is buggy in .NET as of 2.0 and as of 3.0, and more specifically, it will FAIL when trying to retrieve CONTENT LENGTH on a chunked HTTP response!!!
            //

            WebRequest request = null;
            length = -1;
            try
            {
                request = HttpWebRequest.Create(url);
                WebResponse response = request.GetResponse();
                // The response is closed in the finally block unless its raw stream is handed to
                // the caller, because closing the response would also end that stream. After a
                // memory copy the response is always closed.
                bool keepResponse = false;
                try
                {
                    Stream originalStream = response.GetResponseStream();
                    if (originalStream == null) return null;

                    long lengthLong = response.ContentLength;
                    if (lengthLong >= 0)
                    {
                        // A Content-Length of 0 returns null, which the bool overloads report as
                        // failure. A value of -1 means the length is unknown, for example a
                        // chunked response, and length stays -1.
                        if (lengthLong == 0) return null; // not chunked, but no size/content?

                        // This throw is caught below, so with throwException false it ends as a
                        // logged warning and a null result.
                        if (lengthLong > int.MaxValue)
                        {
                            throw new IndexOutOfRangeException("Length is " + lengthLong + " which is larger than max 2GB download size currently supported.");
                        }
                        length = (int)lengthLong;
                    }

                    // copy from network socket stream to memory buffer stream
                    if (downloadIntoMemoryStream)
                    {
                        return StreamUtility.ReadAllToMemoryStream(originalStream, length);
                    }
                    else
                    {
                        keepResponse = true;
                        return originalStream;
                    }
                }
                finally
                {
                    if (!keepResponse) response.Close();
                }
            }
            catch (Exception ex)
            {
                // The request is aborted before any rethrow so its connection is not left open.
                TryAbortRequest(request);

                // Typically, in other applications, I prefer to throw my own specialized exceptions when such conditions occur, in this class however, it is my preference to return false and eat the exception that they cause.
                // For example, if you attempt to download licensing information via UserLicense class, and that fails for ANY reason that the licensing later checks will catch it and fall back on unlicensed mode.
                // So rather than creating our own exception types and dealing with them, or relying on WebExceptions from the implementation, we'll just do auto-deteremined behaviour here and let other code detect the problem.
                if (throwException) throw ex;
                Log.Warn("Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Exception: {1}.", url, ex);
            }
            catch
            {
                if (throwException) throw new WebException("Unknown non-CLR exception occurred when attempting to download via internet.");
                Log.Warn("Unknown non-CLR exception occurred when attempting to download via internet.");
            }

            return null;
        }

        static void TryAbortRequest(WebRequest request)
        {
            try
            {
                if (request != null) request.Abort();
            }
            catch (Exception)
            {
            }
        }
        #endregion


        // ---------------- DATA HANDLING ----------------
        #region Data Handling
        //Direct download all the bytes within an http file address
        public static byte[] DownloadFileData(string url)
        {
            byte[] data;
            DownloadFileData(url, out data, Downloader.ThrowExceptionByDefault);
            return data;
        }
        public static bool DownloadFileStreamMethod(string url, string targetFolder, string filename, bool throwException, out int length)
        {
            length = -1;
            try
            {
                if (!Directory.Exists(targetFolder))
                    Directory.CreateDirectory(targetFolder);

                // The download goes into memory, so the target file is created only after all data
                // has arrived. A failed download leaves no new file.
                Stream stream = Downloader.DownloadFileStream(url, out length, throwException, true); // memory
                if (stream == null) return false;

                using(FileStream fw = File.Create(Path.Combine(targetFolder, filename)))
                {
                    StreamUtility.CopyStream(stream, fw);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (throwException) throw ex;
                Log.Warn("Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Destination File Path : {1}. Exception: {2}.", url, filename, ex);
            }
            return false;
        }

        public static bool DownloadFileTest(string url, string destination)
        {
            bool ret = false;
            HttpWebRequest webRequest = null;
            WebResponse webResponse = null;
            Stream responseStream = null;
            FileStream outputStream = null;
            try
            {
                webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                webRequest.Method = "GET";
                // Waits 100,000 ms, that is 100 seconds, for the response.
                webRequest.Timeout = 100000;
                webResponse = webRequest.GetResponse();
                responseStream = webResponse.GetResponseStream();
                outputStream = File.Open(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                int statusSize = 1024 * 10;
                Byte[] buffer = new Byte[statusSize]; int bytesRead = 0; int statusReceived = 0;
                while (0 != (bytesRead = responseStream.Read(buffer, 0, statusSize)))
                {
                    statusReceived += bytesRead;
                    outputStream.Write(buffer, 0, bytesRead);
                }
                ret = true;
            }
            catch (Exception) { ret = false; }
            finally
            {
                if (responseStream != null) responseStream.Close();
                if (webResponse != null) webResponse.Close();
                if (outputStream != null) outputStream.Close();
            }
            // A partly written destination is deleted, so a false result never leaves a file
            // behind.
            if (!ret && File.Exists(destination)) File.Delete(destination);
            
            return ret;
        }
        #endregion

        // Quick checksum of a local file: sums the bytes, skipping ahead through large files
        public static int? GetFileCRC(string filename, int lengthToCheck)
        {
            // Returns null when the file does not exist or any read fails, so a null never matches
            // a server checksum.
            try
            {
                int crc = 0;
                int blockSize = 1024;
                byte[] buffer = new byte[blockSize];
                if (File.Exists(filename))
                {
                    FileInfo fileInfo = new FileInfo(filename);
                    long remaining;
                    // A lengthToCheck of zero, a negative value or one past the end means the
                    // whole file is summed.
                    if (lengthToCheck <= 0 || lengthToCheck > fileInfo.Length) remaining = fileInfo.Length;
                    else remaining = lengthToCheck;

                    using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 2048))
                    {
                        while (remaining > 0L)
                        {
                            int thisBlock = blockSize;
                            if (remaining < thisBlock) thisBlock = (int)remaining;
                            fs.Read(buffer, 0, thisBlock);
                            for (int i = 0; i < thisBlock; i++) crc += buffer[i];
                            // Keeps the running sum inside int range: once it passes 1,000,000,000
                            // it drops by 2,000,000,000, so 1,000,000,200 becomes -999,999,800.
                            // One block adds at most 1,024 × 255 = 261,120, so the sum can never
                            // pass int.MaxValue before it wraps.
                            if (crc > 1000000000) crc -= 2000000000;
                            remaining -= thisBlock;
                            // While more than 500,000 bytes remain, each 1,024-byte block read is
                            // followed by a 32,768-byte skip, so 33,792 bytes are used per pass.
                            // Changing blockSize, the threshold or the skip changes every result
                            // that DownloadFile compares with the server checksum.
                            if (remaining > 500000L)
                            {
                                fs.Position += 32768L;
                                remaining -= 32768L;
                            }
                        }
                    }
                    return crc;
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        public static DownloadResult DownloadFile(string url, string targetFolder, string filename, string currentVersionFilename, Func<long, bool> DownloadBytesReceived)
        {
            try
            {
                Updating.Updater.SelectorForm.UpdateStatusMessage("(a) " + filename);

                if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);
                string fullFilename = Path.Combine(targetFolder, filename);
                // The old copy is removed first, so a failed download cannot leave a stale file
                // that passes the later checksum.
                if (File.Exists(fullFilename)) File.Delete(fullFilename);

                // Get the info from the server to see if file even exists...
                long serverSize = -1L;
                // A null server checksum skips the download entirely and ends as Failed.
                int? serverCRC = GetServerCRC(url, fullFilename, out serverSize);

                //lets see if the file is already up-to-date or if it needs fetched
                if (serverCRC != null)
                {
                    // I know that if the file changes zise, it will change the CRC.  It will prevent me from comparing the CRC's, 
                    // so checking first then comparing will result in less CPU in most cases.
                    if (FreeSpace.FilesDeletedCauseShortOnSpace.Contains(filename.ToLower()))
                    {
                        DownloadBytesReceived(serverSize);
                        return DownloadResult.Dupe;
                    }

                    // Files under 1,024 bytes are always downloaded again. The size is compared
                    // before the checksum because the checksum has to read the file.
                    if (serverSize >= 1024L)
                    {
                        FileInfo localFI = new FileInfo(currentVersionFilename);
                        if (localFI.Exists && localFI.Length == serverSize)
                        {
                            int? localCRC = GetFileCRC(currentVersionFilename, 0);
                            if (localCRC != null && localCRC.Value == serverCRC.Value)
                            {
                                DownloadBytesReceived(localFI.Length);
                                return DownloadResult.Dupe; // FILE UP-TO-DATE
                            }
                        }
                    }

                    Updating.Updater.SelectorForm.UpdateStatusMessage("(b) " + filename);
                    bool didDownload = _DownloadFile(url, fullFilename, DownloadBytesReceived, 0L);
                    if (didDownload)
                    {
                        // Zip files return Success without a checksum comparison.
                        if (filename.ToLower().EndsWith(".zip")) return DownloadResult.Success;

                        Updating.Updater.SelectorForm.UpdateStatusMessage("(c) " + filename);
                        int? crc = GetFileCRC(fullFilename, 0);
                        //check filesize and crc is the same as the version file said
                        if (crc != null && serverCRC != null && crc.Value == serverCRC.Value) return DownloadResult.Success; // DOWNLOADED FINE
                        else return DownloadResult.FailedCRC;
                    }
                }
            }
            catch (Exception ex) { return DownloadResult.Failed; }
            return DownloadResult.Failed;
        }

        public static DownloadResult DownloadAndUnzipFile(string url, string targetFolder, string filename, string currentVersionFilename, out List<string> unzippedFiles, Func<long, bool> DownloadBytesReceived)
        {
            unzippedFiles = null;
            try
            {
                if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);

                Updating.Updater.SelectorForm.UpdateStatusMessage("(e) " + filename);

                HttpWebRequest webClient = (HttpWebRequest)HttpWebRequest.Create(url);
                // Limits only GetResponse to 10 seconds. The zip stream is read as it arrives.
                webClient.Timeout = 10000;
                using (WebResponse myWebResponse = webClient.GetResponse())
                {
                    // If unzipping fails partway, unzippedFiles stays null even though some files
                    // may already be written.
                    unzippedFiles = _UnzipStream(myWebResponse.GetResponseStream(), targetFolder, filename, DownloadBytesReceived);
                }
                return DownloadResult.Success;
            }
            catch (Exception ex) { return DownloadResult.Failed; }
        }

        //--------------------------------------
        //------------------Functions-----------
        //--------------------------------------
        static List<string> _UnzipStream(Stream stream, string folder, string zipName, Func<long, bool> DownloadBytesReceived)
        {
            List<string> ret = new List<string>();
            ZipInputStream s = new ZipInputStream(stream);

            ZipEntry entry = s.GetNextEntry();
            while (entry != null)
            {
                string fileName = entry.Name;
                byte[] data = new byte[4096];
                string fileFullPath = Path.Combine(folder, fileName);
                // This is checked before any directory is created, so an entry that resolves
                // outside the folder creates nothing and is skipped silently.
                if (!IsInsideFolder(folder, fileFullPath))
                {
                    entry = s.GetNextEntry();
                    continue;
                }
                string parentFolder = Path.GetDirectoryName(fileFullPath);
                if (parentFolder.Length > 0)
                    Directory.CreateDirectory(parentFolder);
                if (entry.IsDirectory)
                {
                    entry = s.GetNextEntry();
                    continue;
                }

                //Create file and write it out
                using (FileStream streamWriter = File.Create(fileFullPath))
                {
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(s, streamWriter, data);
                }
                // Progress is reported in compressed bytes, matching the bytes that actually
                // arrive over the network.
                DownloadBytesReceived(entry.CompressedSize);
                ret.Add(fileName);
                entry = s.GetNextEntry();
            }
            return ret;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // '\' separates names on the device, and the host's path library resolves it too.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder.Replace('\\', Path.DirectorySeparatorChar));
            // The trailing separator stops "C:\a\b" from matching "C:\a\bc\x". The comparison
            // ignores case.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        //Just downloads the server CRC...
        static int? GetServerCRC(string url, string fullFilename, out long fileSize)
        {
            fileSize = -1L;
            
            // Appended with '&', so the url must already carry a query string.
            url = url + "&checksum=2&filesize=1";
            try
            {
                string file = DownloadFileText(url);

                int crc = 0;
                string[] lines = file.Split("\r\n".ToCharArray());
                // The reply is split on '\r' and '\n' separately, so "12345\r\n678" gives
                // ["12345", "", "678"]. That is why the checksum comes from the first entry and
                // the size from the last entry, never from index 1. A one-line reply gives null.
                if (lines.Length > 0 && TryParseInt(lines[0], out crc) && lines.Length > 1 && TryParseLong(lines[lines.Length - 1], out fileSize))
                    return crc;
            }
            catch (Exception ex) { }
            // A null, unreachable or unparsable reply gives null, and DownloadFile then returns
            // Failed without downloading.
            return null;
        }

        static bool TryParseInt(string text, out int value)
        {
            try
            {
                value = int.Parse(text);
                return true;
            }
            catch { value = 0;
                return false;}
        }

        static bool TryParseLong(string text, out long value)
        {
            try
            {
                value = long.Parse(text);
                return true;
            }
            catch { value = 0L;
                return false;}
        }

        // http://csharp.net-informations.com/howto/downloadfile.htm
        // http://msdn.microsoft.com/en-us/library/system.net.webresponse.aspx
        public static Stream _DownloadFileStream(string url, out int length, Func<long, bool> DownloadBytesReceived)
        {
            HttpWebRequest request = null;
            length = -1;
            try
            {
                request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Timeout = 10000; //ten seconds

                WebResponse response = request.GetResponse();
                bool keepResponse = false;
                try
                {
                    Stream originalStream = response.GetResponseStream();
                    if (originalStream == null) return null;
    
                    long lengthLong = response.ContentLength;
                    //Length may be -1 or 0 or xxx as applicable
                    if (lengthLong >= 0)
                    {
                        if (lengthLong == 0) return null; // not chunked, but no size/content?

                        if (lengthLong > int.MaxValue)
                        {
                            throw new IndexOutOfRangeException("Length is " + lengthLong + " which is larger than max 2GB download size currently supported.");
                        }
                        length = (int)lengthLong;
                        keepResponse = true;
                        return originalStream;
                    }
                }
                finally
                {
                    if (!keepResponse) response.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Exception: {1}.", url, ex);
            }
            catch
            {
                Log.Warn("Unknown non-CLR exception occurred when attempting to download via internet.");
            }

            return null;
        }

        static bool _DownloadFile(string url, string fullFilename, Func<long, bool> DownloadBytesReceived, long startPos)
        {
            Stream inputStream = null;
            FileStream outputStream = null;
            HttpWebRequest webRequest = null;
            HttpWebResponse webResponse = null;
            try
            {
                // We want to append to the existing file, so we must use reponse.ResponseUri and ?startpos= ourselves (append won't work otherwise)...
                if (startPos > 0) webRequest = (HttpWebRequest)HttpWebRequest.Create(url + "&startpos=" + startPos.ToString());
                else webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                // Only stream reads are limited here. GetResponse keeps the default Timeout.
                webRequest.ReadWriteTimeout = 10000; //10 second timeout
                // Setting Proxy to null bypasses the system proxy settings for this request.
                webRequest.Proxy = null;

                webResponse = (HttpWebResponse)webRequest.GetResponse();

                Byte[] buffer = new Byte[1048576];

                long bytesReceived = 0;
                int bufferIndex = 0;
                long totalBytes = webResponse.ContentLength;
                inputStream = webResponse.GetResponseStream();
                if (startPos == 0)
                {
                    // FileMode.CreateNew throws if the file exists, so any earlier copy is removed
                    // first.
                    if (File.Exists(fullFilename)) File.Delete(fullFilename);
                    outputStream = new FileStream(fullFilename, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length);
                }
                else outputStream = new FileStream(fullFilename, FileMode.Append, FileAccess.Write, FileShare.None, buffer.Length);

                while (bytesReceived < totalBytes)
                {
                    int statusSize = inputStream.Read(buffer, bufferIndex, 1024);
                    if (statusSize > 0)
                    {
                        bytesReceived += statusSize;
                        bufferIndex += statusSize;

                        //check if things need written and written
                        if (bufferIndex > buffer.Length - 1024 || bytesReceived >= totalBytes)
                        {
                            outputStream.Write(buffer, 0, bufferIndex);
                            outputStream.Flush();  //flush
                            bufferIndex = 0;
                        }
                        // A false from the callback stops the download and returns at once, so the
                        // resume logic below is skipped.
                        if (DownloadBytesReceived != null && !DownloadBytesReceived(statusSize)) return false; //user aborted
                    }
                    else throw new IOException("Connection closed before the end of the file"); // resumed below
                }
                if (outputStream != null) { outputStream.Close(); outputStream.Dispose(); }
                if (inputStream != null) { inputStream.Close(); inputStream.Dispose(); }
                if (webResponse != null) { webResponse.Close(); }

                outputStream = null; inputStream = null; webResponse = null; webRequest = null;
                return true;
            }
            catch
            {
                //kill it
                if (outputStream != null) { outputStream.Close(); outputStream.Dispose(); }
                if (inputStream != null) { inputStream.Close(); inputStream.Dispose(); }
                if (webResponse != null) { webResponse.Close(); }
            }

            //if we have partially downloaded but failed, continue
            if (File.Exists(fullFilename))
            {
                FileInfo fi = new FileInfo(fullFilename);
                if (fi.Length > 1048576)
                {
                    if (Updating.Updater.SelectorForm != null) Updating.Updater.SelectorForm.UpdateStatusMessage("Resuming " + fi.Name);
                    Thread.Sleep(5000);
                    return _DownloadFile(url, fullFilename, DownloadBytesReceived, fi.Length);
                }
            }
            return false;
        }

        public static bool DownloadLocalFile(string localFolder, string targetFolder, ComponentFile file, Func<long, bool> DownloadBytesReceived)
        {
            Updating.Updater.SelectorForm.UpdateStatusMessage("LOCAL: " + file.FileName);
            if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);
            string fullFilename = Path.Combine(targetFolder, file.FileName);

            string localPart = Path.Combine(localFolder, file.ParentComponent.ComponentDir + @"\" + file.RelativeFilePath);
            if (File.Exists(localPart))
            {
                FileInfo fileInfo = new FileInfo(localPart);
                if (fileInfo.Length == file.Filesize)
                {
                    // Both times are compared as local time. A difference of up to 60 minutes in
                    // either direction counts as the same file.
                    TimeSpan diff = fileInfo.LastWriteTime - file.FileDateTime;   //UPDATER.TXT LOG ORGINALLY USES LOCAL TIME, (and not UTC!) since its supposed to mimic the .NET networkstream dateTime property
                    // So we'll do the review of them by proximity rather than absolute values
                    if (Math.Abs(diff.TotalMinutes) <= 60)
                    {
                        // File.Copy does not overwrite, so an existing target throws out of this
                        // method, which has no catch.
                        File.Copy(localPart, fullFilename);
                        DownloadBytesReceived(fileInfo.Length);
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool DownloadFileData(string url, out byte[] data)
        {
            return Downloader.DownloadFileData(url, out data, Downloader.ThrowExceptionByDefault);
        }

        public static string DownloadFileText(string url)
        {
            // Waits 15,000 ms, that is 15 seconds.
            return DownloadFileText(url, 15000);
        }

        public static string DownloadFileText(string url, int timeoutMills)
        {
            WebRequest webRequest = WebRequest.Create(url);
            webRequest.Timeout = timeoutMills;

            // Exceptions from this method are not caught and reach the caller. A missing response
            // stream gives null.
            using (WebResponse response = webRequest.GetResponse())
            {
                Stream originalStream = response.GetResponseStream();
                if (originalStream != null)
                { StreamReader reader = new StreamReader(originalStream); return reader.ReadToEnd(); }
            }
            return null;
        }

        public static bool DownloadFileData(string url, out byte[] data, bool throwException)
        {
            data = null;
            try
            {
                int length;
                Stream stream = Downloader.DownloadFileStream(url, out length, throwException);
                if (stream == null) return false;
                // A known Content-Length is needed here. With an unknown length (-1) the
                // allocation throws, and the method returns false or rethrows.
                data = new byte[length];
                StreamUtils.ReadFully(stream, data);
                return true;
            }
            catch (Exception ex)
            {
                if (throwException) throw ex;
                Log.Warn("Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Exception: {1}.", url, ex);
            }
            return false;
        }



        // ---------------- INTERNET DETECTION ----------------
        #region InternetDetection
        public enum INTERNET_STATUS
        {
            Online = 0,
            Offline = 1,
            Proxy = 2,
            Unavailable = 3
        }

        #region PInvokes

        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        static extern bool InternetGetConnectedState(ref ConnectionState lpdwFlags, int dwReserved);

        [Flags]
        enum ConnectionState : int
        {
            /// <summary>
            /// These values must match the wininet connection-state flags bit for bit.
            /// </summary>
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        #endregion

        /// <summary>
        /// Checks the status of internet connection.
        /// </summary>
        public static INTERNET_STATUS GetInternetConnectionStatus()
        {
            if (!Constants.IsNetworkCapable)
                return INTERNET_STATUS.Unavailable;

            ConnectionState state = ConnectionState.INTERNET_CONNECTION_OFFLINE;

            // The return value is not used; only the flags decide. The second argument is reserved
            // and must be 0.
            InternetGetConnectedState(ref state, 0);

            // When the RAS flag is missing the status is Unavailable, whatever the other flags
            // say.
            if ((state & ConnectionState.INTERNET_RAS_INSTALLED) == 0)
            {
                return INTERNET_STATUS.Unavailable;
            }
            if ((state & ConnectionState.INTERNET_CONNECTION_OFFLINE) > 0)
            {
                return INTERNET_STATUS.Offline;
            }
            // Proxy is checked before LAN and modem, so a LAN connection through a proxy reports
            // Proxy.
            if ((state & ConnectionState.INTERNET_CONNECTION_PROXY) > 0)
                return INTERNET_STATUS.Proxy;

            if (((state & ConnectionState.INTERNET_CONNECTION_LAN) > 0)
                || ((state & ConnectionState.INTERNET_CONNECTION_MODEM) > 0))
                return INTERNET_STATUS.Online;

            if ((state & ConnectionState.INTERNET_CONNECTION_CONFIGURED) == 0)
            {
                return INTERNET_STATUS.Offline;
            }

            return INTERNET_STATUS.Unavailable;
        }

        #endregion
    }    
}
