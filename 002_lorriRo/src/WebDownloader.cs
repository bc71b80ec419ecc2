/*
 * Fetches files and text over HTTP, but only while AppServices.IsWebAccessAllowed is true. The
 * OpenStream and TryOpenStream wrappers all go through OpenHttpStream, which returns either the
 * live response stream or an in-memory copy, along with the declared length. RefreshCachedFile
 * fetches a ".txt" checksum through DownloadString and compares it with ComputeFileChecksum of a
 * local copy. It calls HttpFileDownload only when the checksums differ or the file is listed as
 * corrupted, and it makes up to three attempts. HttpFileDownload writes in batches of up to 1 MB
 * and, after a failure, can resume by re-requesting with the byte offset as a query string. The
 * static flags set defaults for the wrappers, and LastException and loggedFailures carry failure
 * state across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using lorriRo;
using lorriRo.Data;
using lorriRo.Updating;

internal static class WebDownloader
{
	/// <summary>
	/// The *Default and NoThrow helpers pass this value as their showException argument, so when it
	/// is true their failures are rethrown instead of logged.
	/// </summary>
	public static bool BypassCache;

	/// <summary>
	/// When true, OpenStreamWithLength returns a memory copy, and the network response is closed
	/// before the method returns.
	/// </summary>
	public static bool BufferResponse;

	public static bool CancelRequested;

	/// <summary>
	/// Written only by RefreshCachedFile's catch block and never cleared afterwards.
	/// </summary>
	public static Exception LastException;

	/// <summary>
	/// File names already logged at error level by RefreshCachedFile; once it holds 20 names,
	/// further failures are logged as warnings.
	/// </summary>
	private static List<string> loggedFailures;

	/// <summary>
	/// Bit values that wininet's InternetGetConnectedState writes into its flags argument.
	/// </summary>
	[Flags]
	private enum ConnectionFlags
	{
		Modem = 1,
		Lan = 2,
		Proxy = 4,
		RasInstalled = 0x10,
		Offline = 0x20,
		Configured = 0x40
	}

	public enum ConnectionState
	{
		Lan = 0,
		Offline = 1,
		Proxy = 2,
		Unknown = 3
	}

	/// <summary>
	/// GetConnectionState ignores the boolean result and reads only the flags.
	/// </summary>
	[DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState", CharSet = CharSet.Auto)]
	private static extern bool InternetGetConnectedState(ref ConnectionFlags lid_net_state, int res);

	public static Stream OpenStream(string url, bool showException)
	{
		int output_file_size;
		return OpenStreamWithLength(url, out output_file_size, showException);
	}

	public static Stream OpenStreamDefault(string url)
	{
		int output_file_size;
		return OpenStreamWithLength(url, out output_file_size, BypassCache);
	}

	/// <summary>
	/// Reports success as a non-null stream; it can still throw when showException is true.
	/// </summary>
	public static bool TryOpenStream(string url, out Stream file_stream, bool showException)
	{
		int output_file_size;
		file_stream = OpenStreamWithLength(url, out output_file_size, showException);
		return file_stream != null;
	}

	public static bool TryOpenStreamDefault(string url, out Stream file_stream)
	{
		int output_file_size;
		file_stream = OpenStreamWithLength(url, out output_file_size, BypassCache);
		return file_stream != null;
	}

	/// <summary>
	/// Always buffers the body into memory, and passes BypassCache as showException, so it rethrows
	/// whenever that flag is set.
	/// </summary>
	public static bool TryOpenStreamNoThrow(string url, out Stream file_stream)
	{
		int output_file_size;
		file_stream = OpenHttpStream(url, out output_file_size, BypassCache, copySteamToMemory: true);
		return file_stream != null;
	}

	public static Stream OpenStreamWithLength(string url, out int output_file_size, bool showException)
	{
		return OpenHttpStream(url, out output_file_size, showException, BufferResponse);
	}

	/// <summary>
	/// Returns null when web access is off, when there is no response stream, when the declared
	/// length is zero, or when an error is swallowed. output_file_size stays -1 when the server
	/// sends no Content-Length.
	/// </summary>
	public static Stream OpenHttpStream(string url, out int output_file_size, bool showException, bool copySteamToMemory)
	{
		HttpWebRequest httpWebRequest = null;
		output_file_size = -1;
		if (!AppServices.IsWebAccessAllowed)
		{
			return null;
		}
		try
		{
			httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Timeout = 10000;
			WebResponse webResponse = httpWebRequest.GetResponse();
			// The response stays open only when its stream is handed to the caller, who closes it.
			bool handedOver = false;
			try
			{
				Stream stream = webResponse.GetResponseStream();
				if (stream == null)
				{
					return null;
				}
				long contentLength = webResponse.ContentLength;
				// ContentLength is -1 when the header is absent; in that case the stream is still
				// returned with a length of -1.
				if (contentLength >= 0)
				{
					if (contentLength == 0L)
					{
						return null;
					}
					// The length must fit the int out parameter; this throw is caught below and
					// either rethrown or logged like any other failure.
					if (contentLength > int.MaxValue)
					{
						throw new IndexOutOfRangeException($"File is to large: {contentLength} bytes");
					}
					output_file_size = (int)contentLength;
				}
				if (!copySteamToMemory)
				{
					handedOver = true;
					return stream;
				}
				// Because handedOver stays false, the finally block closes the response once the
				// body has been copied.
				return lorriRo.Utilities.Streams.ReadAllToMemoryStream(stream, output_file_size);
			}
			finally
			{
				if (!handedOver)
				{
					webResponse.Close();
				}
			}
		}
		catch (Exception ex)
		{
			AbortRequest(httpWebRequest);
			if (showException)
			{
				throw ex;
			}
			Log.WarnLimited("Exception on url '{0}': {1}", url, ex.Message);
		}
		catch
		{
			if (showException)
			{
				throw new WebException("Unexpected exception");
			}
			Log.Warn("Unexpected exception");
		}
		return null;
	}

	private static void AbortRequest(WebRequest lib_request)
	{
		try
		{
			if (lib_request != null)
			{
				lib_request.Abort();
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Reads the whole body into memory before File.Create overwrites the target. A zero-length or
	/// missing body returns false without creating the file.
	/// </summary>
	public static bool DownloadFile(string url, string file_dir, string file_name, bool showException, out int output_file_size)
	{
		output_file_size = -1;
		try
		{
			lorriRo.Utilities.Paths.EnsureDirectoryExists(file_dir, false);
			Stream stream = OpenHttpStream(url, out output_file_size, showException, copySteamToMemory: true);
			if (stream == null)
			{
				return false;
			}
			using (FileStream destination = File.Create(Path.Combine(file_dir, file_name)))
			{
				lorriRo.Utilities.Streams.CopyStream(stream, destination);
			}
			return true;
		}
		catch (Exception ex)
		{
			if (showException)
			{
				throw ex;
			}
			Log.Warn("Download failed '{0}' -> '{1}': {2}", url, file_name, ex.Message);
		}
		return false;
	}

	/// <summary>
	/// Any exception ends the loop at once with false. A new attempt happens only when the checksum
	/// fetch fails, the download fails, or the downloaded checksum differs. When verifyMd5 is false
	/// the expected value is 0 and the cache comparison is skipped, so the file is always
	/// downloaded.
	/// </summary>
	public static bool RefreshCachedFile(string url, string target_dir, string filename, string checksum_filename, Func<long, bool> OnProgress, bool verifyMd5)
	{
		string fullFilename = "";
		for (int attemptsLeft = 3; attemptsLeft > 0; attemptsLeft--)
		{
			try
			{
				if (!Directory.Exists(target_dir))
				{
					Directory.CreateDirectory(target_dir);
				}
				fullFilename = Path.Combine(target_dir, filename);
				if (File.Exists(fullFilename))
				{
					File.Delete(fullFilename);
				}
				int? expectedChecksum = verifyMd5 ? DownloadChecksum(url, fullFilename) : new int?(0);
				if (expectedChecksum.HasValue)
				{
					// A registered resource at checksum_filename replaces filename with its own
					// Filename, which is then used for the corrupted-list lookup and for logging.
					FileResource resourceFile = lorriRo.Utilities.Paths.FileExists(checksum_filename) ? FileResource.GetFileResource(checksum_filename) : null;
					if (resourceFile != null)
					{
						filename = resourceFile.Filename;
					}
					// A file listed as corrupted skips the cache comparison and is always
					// re-downloaded; it is removed from the list once a download succeeds.
					bool isCorrupted = FileResource.CorruptedResourceFiles.Contains(filename);
					if (!isCorrupted)
					{
						// The resource's usage is suspended only while its file is summed, then
						// restored.
						bool wasEnabled = resourceFile != null && resourceFile.IsEnabled;
						if (wasEnabled)
						{
							resourceFile.DisableUsage();
						}
						int? cachedChecksum = verifyMd5 ? ComputeFileChecksum(checksum_filename, 0) : new int?(0);
						if (wasEnabled)
						{
							resourceFile.EnableUsage();
						}
						// On a cache hit, OnProgress receives the whole cached file length once
						// and nothing is downloaded.
						if (verifyMd5 && cachedChecksum.HasValue && cachedChecksum.Value == expectedChecksum.Value)
						{
							if (OnProgress != null)
							{
								FileInfo fileInfo = new FileInfo(checksum_filename);
								OnProgress(fileInfo.Length);
							}
							return true;
						}
					}
					if (HttpFileDownload(url, fullFilename, OnProgress, 0L, showException: true))
					{
						if (isCorrupted)
						{
							FileResource.CorruptedResourceFiles.Remove(filename);
						}
						int? downloadedChecksum = verifyMd5 ? ComputeFileChecksum(fullFilename, 0) : new int?(0);
						// A mismatch logs a warning and falls through to the next attempt.
						if (!verifyMd5 || (downloadedChecksum.HasValue && downloadedChecksum.Value == expectedChecksum.Value))
						{
							return true;
						}
						Log.Warn("MD5 checksum headerdiffers '{0}': {1} != {2}", filename, downloadedChecksum, expectedChecksum.Value);
					}
					else
					{
						Log.Warn("Failed to download Md5 file: '{0}'", filename);
					}
				}
				else
				{
					Log.Warn("Failed to download Md5 checksum file header '{0}'", filename);
				}
			}
			catch (Exception ex)
			{
				LastException = ex;
				// The first failure for each name gets a full error log, unless the current thread
				// is named "GetServerInfo_". Later failures are warnings, except for two names
				// that are not logged at all.
				if (loggedFailures.Count < 20 && !loggedFailures.Contains(filename) && Thread.CurrentThread.Name != "GetServerInfo_")
				{
					loggedFailures.Add(filename);
					Log.Error("Downloaded file '{0}' failed with exception! {1}", filename, ex);
				}
				else if (filename != StringTable.Lookup(83867) && filename != "GetServerInfo")
				{
					Log.Warn("Downloaded file '{0}' failed with exception! {1}", filename, ex.Message);
				}
				return false;
			}
		}
		return false;
	}

	private static int? DownloadChecksum(string md5_checksum_url, string full_filename)
	{
		// The ".txt" suffix is appended to the parameter itself, so the logs show the checksum
		// URL. A response starting with "<?xml" counts as a failure.
		string text = DownloadString(md5_checksum_url += ".txt");
		if (text == null || text.StartsWith("<?xml"))
		{
			if (text != null)
			{
				Log.WarnLimited("Unknown response: length: {0}, url header'{1}', header'{2}'", text.Length, md5_checksum_url, text);
			}
			return null;
		}
		if (TryParseChecksum(text, out var output_md5))
		{
			return output_md5;
		}
		// Only the first 1000 characters of an unparseable reply are logged.
		if (text.Length > 1000)
		{
			text = text.Substring(0, 1000);
		}
		Log.WarnLimited("Unknown response: length: {0}, url header'{1}', header'{2}'", text.Length, md5_checksum_url, text);
		return null;
	}

	/// <summary>
	/// int.Parse accepts surrounding whitespace, so a reply such as "12345\n" parses to 12345.
	/// Anything else yields false with 0.
	/// </summary>
	private static bool TryParseChecksum(string text, out int output_md5)
	{
		try
		{
			output_md5 = int.Parse(text);
			return true;
		}
		catch
		{
			output_md5 = 0;
			return false;
		}
	}

	/// <summary>
	/// With offset 0 the target is recreated; with a positive offset the request URL gets "?offset"
	/// and the file is appended to. Proxy = null skips any proxy, and each read times out after 10
	/// s.
	/// </summary>
	private static bool HttpFileDownload(string url, string filename, Func<long, bool> OnProgress, long offset, bool showException)
	{
		if (!AppServices.IsWebAccessAllowed)
		{
			return false;
		}
		Stream stream = null;
		FileStream fileStream = null;
		HttpWebRequest httpWebRequest = null;
		HttpWebResponse httpWebResponse = null;
		try
		{
			if (offset > 0)
			{
				httpWebRequest = (HttpWebRequest)WebRequest.Create(url + "?" + offset);
			}
			else
			{
				httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			}
			httpWebRequest.ReadWriteTimeout = 10000;
			httpWebRequest.Proxy = null;
			httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			byte[] buffer = new byte[1048576];
			long totalRead = 0L;
			int buffered = 0;
			long contentLength = httpWebResponse.ContentLength;
			stream = httpWebResponse.GetResponseStream();
			// The traffic hold is checked before the file is opened and after every read; the
			// finally block deletes the file when the hold is set.
			if (AppState.MapEventRouter.IsTrafficHeld)
			{
				return false;
			}
			if (offset == 0L)
			{
				if (File.Exists(filename))
				{
					File.Delete(filename);
				}
				fileStream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576);
			}
			else
			{
				fileStream = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.None, 1048576);
			}
			// With a length of -1 the loop ends when a read returns 0. With a known length, a 0
			// read before the end throws IOException.
			while (contentLength < 0 || totalRead < contentLength)
			{
				// Reads at most 1024 bytes at offset buffered, so the 1 MB buffer never overflows.
				int bytesRead = stream.Read(buffer, buffered, 1024);
				if (AppState.MapEventRouter.IsTrafficHeld)
				{
					return false;
				}
				if (bytesRead > 0)
				{
					totalRead += bytesRead;
					buffered += bytesRead;
					// With a length of -1, totalRead >= -1 is always true, so every read is
					// written immediately. Otherwise, full 1024-byte reads are written once
					// buffered reaches 1048576.
					if (buffered > buffer.Length - 1024 || totalRead >= contentLength)
					{
						fileStream.Write(buffer, 0, buffered);
						fileStream.Flush();
						buffered = 0;
					}
					// OnProgress receives this read's byte count, not the running total; returning
					// false stops the download and keeps the partial file.
					if (OnProgress != null && !OnProgress(bytesRead))
					{
						Log.Warn("Download is unexpectedly stopped due to progress '{0}' returning false", url);
						return false;
					}
				}
				else if (contentLength < 0)
				{
					break;
				}
				else
				{
					throw new IOException("Connection closed before the download was complete");
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			// Errors are never rethrown, whatever showException says. The warning is skipped for
			// URLs that contain one table string.
			if (!url.Contains(StringTable.Lookup(30783)))
			{
				Log.Warn("Resuming download of '{1}'({0} bytes) has failed: '{2}'. File will be removed and new attempt will be performed.", offset, url, ex.Message);
			}
		}
		finally
		{
			if (fileStream != null)
			{
				fileStream.Close();
				fileStream.Dispose();
			}
			if (stream != null)
			{
				stream.Close();
				stream.Dispose();
			}
			if (httpWebResponse != null)
			{
				httpWebResponse.Close();
			}
			fileStream = null;
			stream = null;
			httpWebResponse = null;
			httpWebRequest = null;
			if (AppState.MapEventRouter.IsTrafficHeld)
			{
				lorriRo.Utilities.Paths.TryDeleteFile(filename);
			}
		}
		// Reached only after a caught exception. For example, a failure at 5242880 bytes with
		// offset 0 waits 3 s and then resumes from 5242880. Retries stop once the file is 1 MB or
		// less or a retry adds no bytes.
		if (File.Exists(filename))
		{
			FileInfo fileInfo = new FileInfo(filename);
			if (fileInfo.Length > 1048576 && fileInfo.Length > offset)
			{
				Thread.Sleep(3000);
				return HttpFileDownload(url, filename, OnProgress, fileInfo.Length, showException: false);
			}
		}
		return false;
	}

	/// <summary>
	/// Sums byte values in 1024-byte blocks. After each block, a sum above 1000000000 has
	/// 2000000000 subtracted, so 1000000100 becomes -999999900. One block adds at most 261120, so
	/// the int never overflows. A positive verifySize no larger than the file limits the sum to
	/// that many leading bytes.
	/// </summary>
	internal static int? ComputeFileChecksum(string filename, int verifySize = 0)
	{
		if (string.IsNullOrEmpty(filename) || !lorriRo.Utilities.Paths.FileExists(filename))
		{
			return null;
		}
		int checksum = 0;
		int blockSize = 1024;
		byte[] buffer = new byte[blockSize];
		long bytesLeft = new FileInfo(filename).Length;
		if (verifySize > 0 && verifySize <= bytesLeft)
		{
			bytesLeft = verifySize;
		}
		using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 2048))
		{
			while (bytesLeft > 0)
			{
				int chunkSize = blockSize;
				if (bytesLeft < chunkSize)
				{
					chunkSize = (int)bytesLeft;
				}
				fileStream.Read(buffer, 0, chunkSize);
				for (int i = 0; i < chunkSize; i++)
				{
					checksum += buffer[i];
				}
				if (checksum > 1000000000)
				{
					checksum -= 2000000000;
				}
				bytesLeft -= chunkSize;
			}
		}
		return checksum;
	}

	/// <summary>
	/// Copies from a local mirror only when the size matches exactly and the write time is within
	/// 60 minutes of FileDateTime. File.Copy throws if targetPath already exists.
	/// </summary>
	internal static bool SyncComponentFile(string urlPath, string localPath, ComponentFile file, Func<long, bool> OnProgress)
	{
		lorriRo.Utilities.Paths.EnsureDirectoryExists(localPath, false);
		string sourcePath = Path.Combine(Path.Combine(urlPath, file.ParentComponent.ComponentDir), file.FileName);
		string targetPath = Path.Combine(localPath, file.FileName);
		if (File.Exists(sourcePath))
		{
			FileInfo fileInfo = new FileInfo(sourcePath);
			if (fileInfo.Length == file.Filesize)
			{
				TimeSpan timeSpan = fileInfo.LastWriteTime - file.FileDateTime;
				if (Math.Abs(timeSpan.TotalMinutes) <= 60.0)
				{
					File.Copy(sourcePath, targetPath);
					OnProgress?.Invoke(fileInfo.Length);
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Exceptions from Create or GetResponse reach the caller; the body is read using
	/// StreamReader's default UTF-8 decoding.
	/// </summary>
	public static string DownloadString(string url)
	{
		if (!AppServices.IsWebAccessAllowed)
		{
			return null;
		}
		WebRequest webRequest = WebRequest.Create(url);
		webRequest.Timeout = 7000;
		WebResponse webResponse = webRequest.GetResponse();
		try
		{
			Stream stream = webResponse.GetResponseStream();
			if (stream != null)
			{
				return new StreamReader(stream).ReadToEnd();
			}
		}
		finally
		{
			if (webResponse != null)
			{
				((IDisposable)webResponse).Dispose();
			}
		}
		return null;
	}

	/// <summary>
	/// OS major version 5 returns Unknown without calling wininet. Otherwise the checks run in this
	/// order: no RasInstalled bit gives Unknown, then Offline, Proxy, Lan or Modem, and Configured.
	/// Flags 0x12 give Lan. Any exception gives Offline.
	/// </summary>
	public static ConnectionState GetConnectionState()
	{
		try
		{
			int major = Environment.OSVersion.Version.Major;
			if (major == 5)
			{
				return ConnectionState.Unknown;
			}
			ConnectionFlags lpdwFlags = ConnectionFlags.Offline;
			int res = 0;
			InternetGetConnectedState(ref lpdwFlags, res);
			if ((lpdwFlags & ConnectionFlags.RasInstalled) == 0)
			{
				return ConnectionState.Unknown;
			}
			if ((lpdwFlags & ConnectionFlags.Offline) != 0)
			{
				return ConnectionState.Offline;
			}
			if ((lpdwFlags & ConnectionFlags.Proxy) != 0)
			{
				return ConnectionState.Proxy;
			}
			if ((lpdwFlags & (ConnectionFlags.Lan | ConnectionFlags.Modem)) != 0)
			{
				return ConnectionState.Lan;
			}
			if ((lpdwFlags & ConnectionFlags.Configured) != 0)
			{
				return ConnectionState.Unknown;
			}
			return ConnectionState.Offline;
		}
		catch (Exception)
		{
			return ConnectionState.Offline;
		}
	}

	static WebDownloader()
	{
		BypassCache = false;
		BufferResponse = false;
		CancelRequested = false;
		LastException = null;
		// The list has to exist before RefreshCachedFile's catch block reads it.
		loggedFailures = new List<string>();
	}
}
