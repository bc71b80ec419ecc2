/*
 * Downloads content over HTTP into streams, byte arrays, text or files. It checks downloaded files
 * against a checksum and size the server reports, resumes interrupted file downloads, extracts zip
 * streams, copies matching local files and reads the machine's connection state from wininet. The
 * DownloadFileStream overloads all end in one four-argument method, and the two static default
 * flags fill in the arguments callers omit. DownloadFile chains the pieces: GetServerCRC fetches
 * the expected values through DownloadFileText, GetFileCRC checks a local copy, and _DownloadFile
 * writes the file and resumes it when needed. Progress goes to a Func<long, bool> callback as byte
 * counts, and status text goes to Updater.SelectorForm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using lorriRo;
using lorriRo.Core;
using lorriRo.Core.Licensing;
using lorriRo.Updating;

namespace lorriRo.Utils
{
    public static class Downloader
    {
        /// <summary>
        /// Used as the throwException argument by every overload that does not take one. It is
        /// false unless set elsewhere, so those overloads then log failures and return null or
        /// false.
        /// </summary>
        public static bool ThrowExceptionByDefault;
        /// <summary>
        /// Read by the three-argument DownloadFileStream(url, out length, throwException), and so
        /// by the overloads built on it, to decide whether to buffer the whole body in memory.
        /// </summary>
        public static bool DownloadIntoMemoryStreamDefault;

        /// <summary>
        /// Fills a set of ConnectionState flags describing the machine's connection; in this class
        /// only GetInternetConnectionStatus calls it.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref ConnectionState lpdwFlags, int dwReserved);

        /// <summary>
        /// Fetches url fully into memory and hands the stream to UserLicense.Load. Returns true
        /// only when both the download and the load succeed; license starts as null and is filled
        /// in by Load.
        /// </summary>
        public static bool DownloadLicenseFromServer(string url, string lorriRoSerialNumber, out UserLicense license)
        {
            license = null;

            var downloadUrl = url;
            Stream stream;
            if (DownloadFileStreamIntoMemory(downloadUrl, out stream))
            {
                if (UserLicense.Load(stream, ref license))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The overloads from here down all funnel into the four-argument DownloadFileStream. They
        /// differ only in what they expose (stream, success flag or length) and in where
        /// throwException and the memory choice come from.
        /// </summary>
        public static Stream DownloadFileStream(string url, bool throwException)
        {
            int length;
            return DownloadFileStream(url, out length, throwException);
        }

        public static Stream DownloadFileStream(string url)
        {
            int length;
            return DownloadFileStream(url, out length, ThrowExceptionByDefault);
        }

        public static bool DownloadFileStream(string url, out Stream stream, bool throwExceptions)
        {
            int length;
            stream = DownloadFileStream(url, out length, throwExceptions);
            return stream != null;
        }

        public static bool DownloadFileStream(string url, out Stream stream)
        {
            int length;
            stream = DownloadFileStream(url, out length, ThrowExceptionByDefault);
            return stream != null;
        }

        /// <summary>
        /// Always buffers into memory, so the returned stream does not keep a network response
        /// open.
        /// </summary>
        public static bool DownloadFileStreamIntoMemory(string url, out Stream stream)
        {
            int length;
            stream = DownloadFileStream(url, out length, ThrowExceptionByDefault, true);
            return stream != null;
        }

        public static Stream DownloadFileStream(string url, out int length, bool throwException)
        {
            return DownloadFileStream(url, out length, throwException, DownloadIntoMemoryStreamDefault);
        }

        /// <summary>
        /// Opens url with WebRequest and returns the body stream, or null for a missing stream, an
        /// empty body or a caught failure. length is the server's Content-Length, or -1 when none
        /// is sent. In memory mode the body is copied out and the response closed; otherwise the
        /// caller owns the live response stream and must close it.
        /// </summary>
        public static Stream DownloadFileStream(string url, out int length, bool throwException, bool downloadIntoMemoryStream)
        {
            WebRequest request = null;
            length = -1;

            try
            {
                request = WebRequest.Create(url);
                var response = request.GetResponse();
                // Decides whether the finally block closes the response; it becomes true only on
                // the path that returns the live stream.
                var keepResponse = false;
                try
                {
                    var stream = response.GetResponseStream();
                    if (stream == null)
                        return null;
		
                    var len = response.ContentLength;
                    // ContentLength is -1 when the server sends none; length then stays -1 and the
                    // body is still returned.
                    if (len >= 0)
                    {                                                
                        if (len == 0)
                            return null;
                        // The length is held in an int, so bodies over int.MaxValue (about 2 GB)
                        // are refused. The exception lands in the catch below and is rethrown or
                        // logged like any other failure.
                        if (len > int.MaxValue)
                            throw new IndexOutOfRangeException("Length is " + len +
                                                               " which is larger than max 2GB download size currently supported.");

                        length = (int)len;
                    }

                    if( downloadIntoMemoryStream )
                        return StreamUtility.ReadAllToMemoryStream(stream, length);
				
                    keepResponse = true;
                    return stream;
                }
                finally
                {
                    if (!keepResponse)
                        response.Close();
                }
            }
            catch (Exception wex)
            {
                // Aborting releases the request before the exception is rethrown or logged.
                TryAbortRequest(request);
                if (throwException)
                    throw wex;
                Log.Warn(
                    "Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Exception: {1}.",
                    url, wex);
            }
            catch
            {
                // The untyped catch covers thrown objects not derived from Exception; when
                // throwing is on, they are reported as a WebException.
                if (throwException)
                    throw new WebException("Unknown non-CLR exception occurred when attempting to download via internet.");
                Log.Warn( "Unknown non-CLR exception occurred when attempting to download via internet.");
            }

            return null;
        }

        /// <summary>
        /// Any exception from Abort is swallowed so that it cannot replace the failure being
        /// handled.
        /// </summary>
        private static void TryAbortRequest(WebRequest request)
        {
            try 
            { 
                if (request != null) 
                    request.Abort(); 
            } 
            catch (Exception) { }
        }

        /// <summary>
        /// Downloads the specified URL .
        /// </summary>
        /// <param name="url">The URL .</param>
        /// <returns>The downloaded data, or null if unsuccessful.</returns>
        public static byte[] DownloadFileData(string url)
        {
            byte[] data;
            DownloadFileData(url, out data, ThrowExceptionByDefault);
            return data;
        }

        /// <summary>
        /// Downloads the file from the URL into the target folder.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="targetFolder">The target folder.</param>
        /// <param name="filename">The target file name.</param>
        /// <param name="throwException">If true, throws an exception rather than catching and logging it.</param>
        /// <param name="length">Length.</param>
        /// <returns><c>true</c> if successful, <c>false</c> otherwise; if <paramref name="throwException"/> is <c>true</c>, an exception may occur instead of a <c>false</c> return value.</returns>
        public static bool DownloadFileStreamMethod(string url, string targetFolder, string filename,
            bool throwException, out int length)
        {
            length = -1;

            try
            {
                // The target folder is created first; CreateDirectory also builds any missing
                // parent folders.
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }
                
                // The body is fully buffered in memory before the file is created, so a download
                // that fails before the copy leaves no file. length receives the reported
                // Content-Length.
                var stream = DownloadFileStream(url, out length, throwException, true);
                if (stream == null)
                    return false;

                using (var newFile = File.Create(Path.Combine(targetFolder, filename)))
                {
                    StreamUtility.CopyStream(stream, newFile);
                }

                return true;
            }
            catch (Exception wex)
            {
                if (throwException)
                    throw wex;
                Log.Warn(
                    "Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Destination File Path : {1}. Exception: {2}.",
                    url, filename, wex);
            }

            return false;
        }


        /// <summary>
        /// Streams url straight to destination in 10 KB chunks with a 100-second timeout,
        /// overwriting any existing file. Any exception gives false, and a partial file is deleted
        /// once every stream is closed.
        /// </summary>
        public static bool DownloadFileTest(string url, string destination)
        {
            bool success = false;
            HttpWebRequest oHttpWebRequest = null;
            WebResponse oHttpWebResponse = null;
            Stream oResponseStream = null;
            FileStream stream = null;
            try
            {
                oHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                oHttpWebRequest.Method = "GET";
                oHttpWebRequest.Timeout = 100000;

                oHttpWebResponse = oHttpWebRequest.GetResponse();
                oResponseStream = oHttpWebResponse.GetResponseStream();

                // FileShare.None keeps other readers and writers out until the copy finishes.
                stream = File.Open(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                var bytes = 10240;
                byte[] data = new byte[bytes];
                int size = 0;
                int offset = 0;
                while ((size = oResponseStream.Read(data, 0, bytes)) > 0)
                {
                    offset += size;
                    stream.Write(data, 0, size);
                }

                success = true;
            }
            catch (Exception)
            {
                success = false;
            }
            finally
            {
                if (oResponseStream != null)
                    oResponseStream.Close();
                if (oHttpWebResponse != null)
                    oHttpWebResponse.Close();
                if (stream != null)
                    stream.Close();
            }
            // The delete runs after the finally block because the file must be closed before it
            // can be removed.
            if (!success && File.Exists(destination))
            {
                File.Delete(destination);
            }
            return success;
        }

    #region Methods

        /// <summary>
        /// Computes a quick checksum: a running sum of the file's bytes rather than a polynomial
        /// CRC, read 1 KB at a time, with stretches skipped on large files. Returns null when the
        /// file is missing or reading throws.
        /// </summary>
        public static int? GetFileCRC(string filename, int lengthToCheck)
        {

            try
            {
                int crc = 0;
                int bufferSize = 1024;
                byte[] buffer = new Byte[bufferSize];

                if (System.IO.File.Exists(filename))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(filename);
                    long strLen;
                    // A value of zero or less, or one past the file size, means the whole file.
                    // For example, with a 3000-byte file, 0 checks all 3000 bytes and 2000 checks
                    // the first 2000.
                    if (lengthToCheck <= 0 || lengthToCheck > fi.Length)
                        strLen = fi.Length;
                    else
                        strLen = lengthToCheck;

                    using (var fstream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 2048))
                    {
                        while (strLen > 0)
                        {
                            int cur = bufferSize;

                            if (strLen < cur)
                                cur = (int)strLen;

                            fstream.Read(buffer, 0, cur);
                            for (int i = 0; i < cur; i++)
                            {
                                crc = crc + buffer[i];
                            }
                            // Pulls the running sum back by two billion once it passes one
                            // billion, keeping it in int range; for example, 1,000,000,100 becomes
                            // -999,999,900. One 1 KB chunk adds at most 261,120, so the sum cannot
                            // overflow between checks.
                            if (crc > 1000000000)
                            {
                                crc = crc - 2000000000;
                            }
                            strLen = strLen - cur;
                            // While more than 500,000 bytes remain, 32 KB are skipped after each 1
                            // KB chunk, so a large file is sampled rather than read in full. With
                            // 1,000,000 bytes, the first chunk leaves 998,976 and the skip leaves
                            // 966,208. Sampling continues until 500,000 or fewer remain, and those
                            // are then read whole.
                            if (strLen > 500000)
                            {
                                fstream.Position = fstream.Position + (1024 * 32);
                                strLen = strLen - (1024 * 32);
                            }
                        }
                    }

                    return crc;
                }
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

    #endregion

        /// <summary>
        /// Downloads one file into targetFolder after asking the server for its checksum and size,
        /// and returns a DownloadResult. Any existing target file is deleted first. Dupe means
        /// nothing was downloaded: either the name is on the free-space list of deleted files, or
        /// currentVersionFilename already has the same size and checksum. In both cases the
        /// callback is still credited with the size. Updater.SelectorForm must be non-null here.
        /// </summary>
        public static DownloadResult DownloadFile(string url, string targetFolder, string filename, string currentVersionFilename, Func<long, bool> DownloadBytesReceived)
        {
            try
            {
		Updater.SelectorForm.UpdateStatusMessage("(a) " + filename);
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }
                string targetFile = Path.Combine(targetFolder, filename);
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }

                long fileSize;
                int? crcURL = GetServerCRC(url, targetFile, out fileSize);

                // A null checksum, from a failed request or a reply that does not parse, falls
                // through to Failed without downloading.
                if (crcURL != null)
                {
         		// The list is checked against the lowercased filename, so its entries match only
         		// if they are stored in lower case.
         		if(DialogForms.FreeSpace.FilesDeletedCauseShortOnSpace.Contains(filename.ToLower()))
          		{
           			DownloadBytesReceived(fileSize);
           			return DownloadResult.Dupe;
				}
				
                    // Files under 1024 bytes skip the local comparison and are downloaded again
                    // even when a local copy matches.
                    if (fileSize >= 1024)
                    {
                        FileInfo fi = new System.IO.FileInfo(currentVersionFilename);
                        if (fi.Exists)
                        {
                            if (fi.Length == fileSize)
                            {
                                int? localCrc = Downloader.GetFileCRC(currentVersionFilename, 0);
                                // A length of 0 makes GetFileCRC cover the whole local file, the
                                // same way the file is checked after a download.
                                if ( localCrc != null && (int)localCrc == (int)crcURL)
                                {
                                    DownloadBytesReceived(fi.Length);
                                    return DownloadResult.Dupe;
                                }
                            }
                        }
                    }

                    Updater.SelectorForm.UpdateStatusMessage("(b) " + filename);

                    // _DownloadFile starts at position 0 and resumes on its own if a failure
                    // leaves over 1 MB on disk. A false result here ends in Failed.
                    if (_DownloadFile(url, targetFile, DownloadBytesReceived, 0))
                    {
			// Zip files return Success without the checksum comparison below.
			if(filename.ToLower().EndsWith(".zip")) return DownloadResult.Success;
                        Updater.SelectorForm.UpdateStatusMessage("(c) " + filename);

                        int? crcFile = Downloader.GetFileCRC(targetFile, 0);
                        // The downloaded file must match the server's value; a mismatch gives
                        // FailedCRC, and the file is left in place.
                        if (crcFile != null && crcURL != null && crcFile == crcURL)
                        {
                            return DownloadResult.Success;
                        }
                        else
                        {
                            return DownloadResult.FailedCRC;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the status form, becomes Failed.
                return DownloadResult.Failed;
            }

            return DownloadResult.Failed;
        }

        /// <summary>
        /// Streams a zip from url straight into _UnzipStream, so the archive itself is never
        /// written to disk. unzippedFiles holds the entry names only on Success. Any failure,
        /// including an entry that lies outside targetFolder, returns Failed with unzippedFiles
        /// null, and entries extracted before the failure stay on disk.
        /// </summary>
        public static DownloadResult DownloadAndUnzipFile(string url, string targetFolder, string filename, string currentVersionFilename, out List<string> unzippedFiles, Func<long, bool> DownloadBytesReceived)
        {
            unzippedFiles = null;
            HttpWebRequest oHttpWebRequest = null;
            WebResponse oHttpWebResponse = null;

            try
            {
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                Updater.SelectorForm.UpdateStatusMessage("(e) " + filename);

                oHttpWebRequest = null;
                oHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                // Timeout limits only the wait for the response; reads from the body fall under
                // the request's ReadWriteTimeout.
                oHttpWebRequest.Timeout = 10000;
                using (oHttpWebResponse = oHttpWebRequest.GetResponse())
                {
                    unzippedFiles = _UnzipStream(oHttpWebResponse.GetResponseStream(), targetFolder, filename, DownloadBytesReceived);
                }

                return DownloadResult.Success;
            }
            catch (Exception)
            {
                return DownloadResult.Failed;
            }
        }

        /// <summary>
        /// Extracts every entry of a zip stream into folder, creating directories as needed, and
        /// returns entry names as stored in the archive. The callback receives each file entry's
        /// compressed size, so progress is counted in compressed bytes; directory entries report
        /// nothing.
        /// </summary>
        private static List<string> _UnzipStream(Stream stream, string folder, string zipName, Func<long, bool> DownloadBytesReceived)
        {
            var filesUnzipped = new List<string>();
            // baseDir gets a trailing separator so the prefix test below respects folder
            // boundaries. With base C:\data\, an entry resolving to C:\data2\x.dll is rejected,
            // which a bare C:\data prefix would accept.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            ZipInputStream s = new ZipInputStream(stream);
            ZipEntry theEntry = s.GetNextEntry();
            while (theEntry != null)
            {
                string fileName = theEntry.Name;
                byte[] buffer = new byte[4096];

                //create folder for file..
                string extractFileDir = Path.GetFullPath(Path.Combine(folder, fileName));
                // An entry whose name climbs out of the folder, such as ..\x.dll, throws before
                // anything is written for it; files extracted earlier are kept.
                if (!extractFileDir.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Zip entry '" + fileName + "' in " + zipName + " lies outside the target folder.");
                if (theEntry.IsDirectory)
                {
                    Directory.CreateDirectory(extractFileDir);
                    theEntry = s.GetNextEntry();
                    continue;
                }
                // extractFile holds the parent folder of the target path, which is created before
                // the file is written.
                string extractFile = Path.GetDirectoryName(extractFileDir);
                if (extractFile.Length > 0)
                {
                    Directory.CreateDirectory(extractFile);
                }

                //write file data..
                using (var streamWriter = File.Create(extractFileDir))
                {
                    StreamUtils.Copy(s, streamWriter, buffer);
                }

                // The callback's return value is ignored here, so it cannot stop extraction.
                DownloadBytesReceived(theEntry.CompressedSize);

                filesUnzipped.Add(fileName);

                theEntry = s.GetNextEntry();
            }

            return filesUnzipped;
        }

    #region Compare CRC

        /// <summary>
        /// Asks the server for checksum and size by appending &amp;checksum=2&amp;filesize=1, so
        /// url must already carry a query string. The reply is split on CR and LF separately:
        /// "123\r\n4567" gives "123", "" and "4567", the first item being the checksum and the last
        /// the size. A reply ending in a newline has an empty last item and fails. On failure
        /// fileSize is -1, or 0 if only the size failed to parse.
        /// </summary>
        private static Int32? GetServerCRC(string url, string fullFilename, out long fileSize)
        {
            fileSize = -1; // if nothing else right it to -1

            try
            {
                url = url + "&checksum=2&filesize=1";

                string sCRC = DownloadFileText(url);

                int crc = 0;

                string[] lines = sCRC.Split("\r\n".ToCharArray());
                if (lines.Length > 0 && TryParseInt(lines[0], out crc) && lines.Length > 1 && TryParseLong(lines[lines.Length - 1], out fileSize))
                {
                    return (Int32?)crc;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Wraps int.Parse, using the current culture, to report failure instead of throwing; value
        /// is 0 on failure.
        /// </summary>
        private static bool TryParseInt(string text, out int value)
        {
            try
            {
                value = int.Parse(text);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }

        }

        /// <summary>
        /// Same pattern for long; because value is 0 on failure, GetServerCRC's fileSize becomes 0
        /// when the size fails to parse.
        /// </summary>
        private static bool TryParseLong(string text, out long value)
        {
            try
            {
                value = long.Parse(text);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }

        }

        /// <summary>
        /// Works like the core DownloadFileStream but with a 10-second HttpWebRequest timeout, and
        /// it never throws: failures are logged and give null. It returns the live stream, owned by
        /// the caller, only when the server reports a positive length. With no length, the response
        /// is closed and null is returned.
        /// </summary>
        public static Stream _DownloadFileStream(string url, out int length, Func<long, bool> DownloadBytesReceived)
        {
            HttpWebRequest oHttpWebRequest = null;
            length = -1;

            try
            {
                oHttpWebRequest = null;
                oHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                oHttpWebRequest.Timeout = 10000;
                var response = oHttpWebRequest.GetResponse();
                var keepResponse = false;
                try
                {
                    var stream = response.GetResponseStream();
                    if (stream == null)
                        return null;

                    var len = response.ContentLength;
                    if (len >= 0)
                    {                       
                        if (len == 0)
                            return null;
                        if (len > int.MaxValue)
                            throw new IndexOutOfRangeException("Length is " + len +
                                                               " which is larger than max 2GB download size currently supported.");

                        length = (int)len;
                        keepResponse = true;
                        return stream;
                    }
                }
                finally
                {
                    if (!keepResponse)
                        response.Close();
                }
            }
            catch (Exception wex)
            {
                Log.Warn(
                    "Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Exception: {1}.",
                    url, wex);
            }
            catch
            {
                Log.Warn("Unknown non-CLR exception occurred when attempting to download via internet.");
            }

            return null;
        }

        /// <summary>
        /// Writes the body of url to fullFilename through a 1 MB buffer and reports each chunk to
        /// the callback. A startPos of 0 starts a fresh file; a positive startPos is sent as an
        /// &amp;startpos= query parameter and the data is appended to the existing file. Returns
        /// true once contentLength bytes have arrived; after a failure it may call itself again to
        /// resume.
        /// </summary>
        private static bool _DownloadFile(string url, string fullFilename, Func<long, bool> DownloadBytesReceived, long startPos)
        {
            Stream responseStream = null;
            FileStream writeStream = null;
            HttpWebRequest oHttpWebRequest = null;
            HttpWebResponse oHttpWebResponse = null;

            try
            {
                if (startPos > 0)
                {
                    oHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url + "&startpos=" + startPos.ToString());
                }
                else
                {
                    oHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                }

                // Each read from the response may wait at most 10 seconds before it throws.
                oHttpWebRequest.ReadWriteTimeout = 10000;
				// A null Proxy makes the request connect directly, ignoring any system proxy
				// setting.
				oHttpWebRequest.Proxy = null;
                oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();

                byte[] bufferBuffer = new byte[1048576];
                long length = 0;

                int buffered = 0;

                long contentLength = oHttpWebResponse.ContentLength;
                responseStream = oHttpWebResponse.GetResponseStream();
                if (startPos == 0)
                {
                    if (File.Exists(fullFilename))
                    {
                        File.Delete(fullFilename);
                    }

                    // The file was deleted just above, so CreateNew always starts from an empty
                    // file.
                    writeStream = new FileStream(fullFilename, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576);
                }
                else
                {
                    writeStream = new FileStream(fullFilename, FileMode.Append, FileAccess.Write, FileShare.None, 1048576);
                }

                // length counts only the bytes received in this call, starting from 0 even when
                // resuming.
                while (length < contentLength)
                {
                    // Reads at most 1024 bytes into the free end of the buffer; the write rule
                    // below keeps at least 1024 bytes free.
                    int bytesSize = responseStream.Read(bufferBuffer, buffered, 1024);
                    if (bytesSize > 0)
                    {
                        length = length + bytesSize;
                        buffered = buffered + bytesSize;

						/* if out of space */
						if(buffered > bufferBuffer.Length-1024 || length >= contentLength)
						{
							// The buffer is written once fewer than 1024 bytes remain free
							// (buffered above 1,047,552) or the last byte arrives. For example,
							// 1,023 full reads leave exactly 1,024 bytes free and buffering
							// continues; the next full read triggers the write.
							writeStream.Write(bufferBuffer, 0, buffered);
							writeStream.Flush();
							buffered = 0;
						}

                        if (DownloadBytesReceived != null)
                        {
                            // A false from the callback stops the download at once and returns
                            // false, without the resume attempt at the end.
                            if (!DownloadBytesReceived(bytesSize))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // A zero-byte read before contentLength means the connection closed early.
                        // Throwing routes into the catch, which closes the streams and lets the
                        // resume logic run.
                        throw new IOException("Connection closed before the full content was received.");
                    }
                }

                if (writeStream != null)
                {
                    writeStream.Close();
                    writeStream.Dispose();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                    responseStream.Dispose();
                }

                if (oHttpWebResponse != null)
                {
                    oHttpWebResponse.Close();
                }

                writeStream = null;
                responseStream = null;
                oHttpWebResponse = null;
                oHttpWebRequest = null;

                return true;
            }
            catch
            {
                if (writeStream != null)
                {
                    writeStream.Close();
                    writeStream.Dispose();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                    responseStream.Dispose();
                }

                if (oHttpWebResponse != null)
                {
                    oHttpWebResponse.Close();
                }

            }

            // Reached only after a failure: if the partial file exceeds 1 MB, the method waits 5
            // seconds and requests the rest from the file's current length. Bytes still in the
            // buffer were never written, so they are fetched again. Every failure that leaves more
            // than 1 MB on disk leads to another attempt; smaller partial files end in false.
            if(File.Exists(fullFilename))
            {
                FileInfo fi = new System.IO.FileInfo(fullFilename);
                if(fi.Length > 1048576)
                {
                    if(Updater.SelectorForm != null)
                    {
                        Updater.SelectorForm.UpdateStatusMessage("Resuming " + fi.Name);
                    }
                    System.Threading.Thread.Sleep(5000);
                    return _DownloadFile(url, fullFilename, DownloadBytesReceived, fi.Length);
                }
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Copies a component file from a local folder instead of downloading it. The copy happens
        /// only when the local file has the expected size and its last-write time is within 60
        /// minutes of file.FileDateTime, in either direction. The local path is localFolder, then
        /// ComponentDir and RelativeFilePath joined by a backslash. File.Copy without overwrite
        /// throws if targetPath already exists. On a copy the callback is credited with the full
        /// size.
        /// </summary>
        public static bool DownloadLocalFile(string localFolder, string targetFolder, ComponentFile file, Func<long, bool> DownloadBytesReceived)
        {
            Updater.SelectorForm.UpdateStatusMessage("LOCAL: " + file.FileName);

            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }

            string targetPath = Path.Combine(targetFolder, file.FileName);

            string localPath = Path.Combine(localFolder, file.ParentComponent.ComponentDir + "\\" + file.RelativeFilePath);
            if (File.Exists(localPath))
            {
                FileInfo fi = new System.IO.FileInfo(localPath);
                if (fi.Length == file.Filesize)
                {
                    // For example, a local time 45 minutes before FileDateTime gives -45 and
                    // passes; a local time 61 minutes after it fails.
                    var c = fi.LastWriteTime - file.FileDateTime;
                    if ( Math.Abs(c.TotalMinutes) <= 60 )
                    {
                        File.Copy(localPath, targetPath);
                        DownloadBytesReceived(fi.Length);
                        return true;
                    }
                }
            }    

            return false;
        }

        #region Other

        public static bool DownloadFileData(string url, out byte[] data)
        {
            return DownloadFileData(url, out data, ThrowExceptionByDefault);
        }

        /// <summary>
        /// Uses a 15-second timeout.
        /// </summary>
        public static string DownloadFileText(string url)
        {
            return DownloadFileText(url, 15000);
        }

        /// <summary>
        /// Reads the whole body as text with a StreamReader, which uses UTF-8 unless a byte order
        /// mark says otherwise. Nothing is caught, so request failures reach the caller; null is
        /// returned only when there is no response stream.
        /// </summary>
        public static string DownloadFileText(string url, int timeoutMills)
        {
            var request = WebRequest.Create(url);
            request.Timeout = timeoutMills;
            using (var response = request.GetResponse())
            {
                var stream = response.GetResponseStream();
                if (stream != null)
                {
                    StreamReader sr = new StreamReader(stream);
                    return sr.ReadToEnd();
                }
            }

            return null;
        }

        /// <summary>
        /// Downloads the specified URL .
        /// </summary>
        /// <param name="url">The URL .</param>
        /// <param name="data">The data.</param>
        /// <param name="throwException">If true, throws an exception rather than catching and logging it.</param>
        /// <returns>true if successful, false otherwise</returns>
        public static bool DownloadFileData(string url, out byte[] data, bool throwException)
        {
            data = null;

            try
            {
                int length;
                // The array is sized from the reported Content-Length and filled by ReadFully.
                var stream = DownloadFileStream(url, out length, throwException);
                if (stream == null)
                    return false;

                data = new byte[length];
                StreamUtils.ReadFully(stream, data);
                return true;
            }
            catch (Exception wex)
            {
                if (throwException)
                    throw wex;
                Log.Warn(
                    "Failed to download file from internet due to exception. Possibly internet connection is not active or not supported or firewall is preventing access. URL: {0}. Exception: {1}.",
                    url, wex);
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Bit flags written by InternetGetConnectedState; several may be set together. For
        /// example, 0x12 means LAN with RAS installed.
        /// </summary>
        [Flags]
        private enum ConnectionState : int
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }


        public enum INTERNET_STATUS
        {
            Online,
            Offline,
            Proxy,
            Unavailable
        }

        /// <summary>
        /// Attempts to return internet connection status..
        /// </summary>
        /// <returns>Gets what the connection status appears to be..</returns>
        public static INTERNET_STATUS GetInternetConnectionStatus()
        {
            // Returns without calling wininet when Constants.IsNetworkCapable is false.
            if (!global::Constants.IsNetworkCapable)
                return INTERNET_STATUS.Unavailable;
            
            ConnectionState state = ConnectionState.INTERNET_CONNECTION_OFFLINE;
            int desc = 0;
            InternetGetConnectedState(ref state, desc);

            // check to see if we even have the api installed...
            if ((state & ConnectionState.INTERNET_RAS_INSTALLED) == 0)
                return INTERNET_STATUS.Unavailable;

            // check to see if offline...
            if ((state & ConnectionState.INTERNET_CONNECTION_OFFLINE) != 0)
                return INTERNET_STATUS.Offline;

            // check for proxy..
            if ((state & ConnectionState.INTERNET_CONNECTION_PROXY) != 0)
                return INTERNET_STATUS.Proxy;

            // check now if online..
            bool bOnline = (state & ConnectionState.INTERNET_CONNECTION_LAN) != 0 || (state & ConnectionState.INTERNET_CONNECTION_MODEM) != 0;
            if (bOnline == true)
                return INTERNET_STATUS.Online;

            // see if we are configured..if not, then we must be offline..
            if ((state & ConnectionState.INTERNET_CONNECTION_CONFIGURED) == 0)
                return INTERNET_STATUS.Offline;

            return INTERNET_STATUS.Unavailable;
        }
    }
}
