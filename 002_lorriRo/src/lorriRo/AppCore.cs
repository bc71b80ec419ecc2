using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	/// <summary>
	/// Cloud account core: the signed-in state, the user-file sync with the account server (device
	/// list, per-path manifests, upload, download, delete through AccountApi) and the app-wide
	/// flags that tell savers to wait while the app loads or a sync writes user files.
	/// </summary>
	public static partial class AppCore
	{
		/// <summary>
		/// The app is still starting (AppState.IsLoading, set by the start-up): savers defer.
		/// </summary>
		public static bool IsLoading
		{
			get { return AppState.IsLoading; }
		}

		private static volatile bool isSyncRunning;

		/// <summary>
		/// Asks a running sync to stop after the current file.
		/// </summary>
		public static volatile bool CancelSync;

		public static int FailedDownloadCount;

		public static int SkippedDownloadCount;

		public static int ChangedFileCount;

		public static int UnchangedFileCount;

		public static int ReceivedInstrumentCount;

		/// <summary>
		/// Raised on the sync's thread when a sync ends.
		/// </summary>
		public static event Action SyncFinished;

		/// <summary>
		/// A user-file sync is running (it writes plans, profiles and settings).
		/// </summary>
		public static bool IsSyncRunning
		{
			get { return isSyncRunning; }
		}

		public static bool IsBusy
		{
			get { return isSyncRunning; }
		}

		private static bool isPortraitSync;

		/// <summary>
		/// Records the flag the periodic refresh passes (true when it leaves portrait, false after a
		/// data refresh). Nothing in 002 reads it back.
		/// </summary>
		public static void SetPortraitSync(bool value)
		{
			isPortraitSync = value;
		}

		public static bool IsDesktopMode()
		{
			return !Constants.IsWindowsCE;
		}

		public static bool IsSignedIn()
		{
			SubscriptionManager manager = SubscriptionManager.Instance;
			SessionRecord profile = manager != null ? manager.CurrentProfile : null;
			return profile != null && profile.IsActive && !string.IsNullOrEmpty(profile.Name);
		}

		public static string GetPathName(ServerPath path)
		{
			return path.ToString();
		}

		/// <summary>
		/// The folder where this device keeps the files of a synced path: the custom locations'
		/// folder, the saved and the filed plans, the sketches, the GPS logs; the settings, the
		/// instrument layouts and the rest in the user folder.
		/// </summary>
		public static string GetLocalFolder(ServerPath path)
		{
			switch (path)
			{
				case ServerPath.Plans:
					return FlightPlan.SaveFolder;
				case ServerPath.CustomWaypoints:
					return CustomLocation.FolderPath ?? MapOverlayManager.StatusText5 ?? Constants.UserDir + "Navigraph";
				case ServerPath.Sketches:
					return SketchModeManager.DataFolder;
				case ServerPath.Filed:
					return FlightPlan.FiledPlan.BaseFilepath;
				case ServerPath.Logs:
					return AppState.Gps != null ? AppState.Gps.LogFolder : null;
				default:
					return Constants.UserDir;
			}
		}

		/// <summary>
		/// The user has files of their own on this device.
		/// </summary>
		public static bool HasLocalData()
		{
			foreach (ServerPath path in Enum.GetValues(typeof(ServerPath)))
			{
				if (path == ServerPath.Logs)
					continue;
				string folder = GetLocalFolder(path);
				if (Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// The signed-in user's devices, or null when not signed in or the server refused.
		/// </summary>
		public static DeviceListRequest RequestDeviceList(out ServiceResult result)
		{
			SessionRecord profile = SubscriptionManager.Instance != null ? SubscriptionManager.Instance.CurrentProfile : null;
			if (profile == null)
			{
				result = ServiceResult.Rejected;
				return null;
			}
			DeviceListRequest response;
			result = AccountApi.GetUserDevices(profile.Name, profile.Key, out response);
			return result == ServiceResult.Accepted ? response : null;
		}

		/// <summary>
		/// The files a device keeps on the server under one path, or null.
		/// </summary>
		public static UserManifestRequest RequestUserManifest(ServerPath path, string deviceId)
		{
			SessionRecord profile = SubscriptionManager.Instance != null ? SubscriptionManager.Instance.CurrentProfile : null;
			if (profile == null)
				return null;
			UserManifestRequest response;
			ServiceResult result = AccountApi.GetUserManifest(profile.Name, profile.Key, deviceId, path, out response);
			return result == ServiceResult.Accepted ? response : null;
		}

		public static ServiceResult DeleteRemoteFile(ServerPath path, string name)
		{
			SessionRecord profile = SubscriptionManager.Instance != null ? SubscriptionManager.Instance.CurrentProfile : null;
			if (profile == null)
				return ServiceResult.Rejected;
			UserFileRequest response;
			return AccountApi.DeleteUserFile(profile.Name, profile.Key, DeviceProfile.LoadMacAddress(), path, name, out response);
		}

		/// <summary>
		/// Syncs the given paths of a device with the server on the calling thread. For this device
		/// (not readOnly) local files newer than the server's are uploaded and server files newer
		/// than the local ones downloaded; for another device (readOnly) its files are only
		/// downloaded. Server files with no local copy are handed to remoteOnly (for this device)
		/// so the user can remove them. SyncFinished is raised at the end.
		/// </summary>
		public static void Sync(string deviceId, bool readOnly, IList<ServerPath> paths, Action<ServerPath, int, int> progress, Action<ServerPath, List<UserManifestRequest.Entry>> remoteOnly)
		{
			isSyncRunning = true;
			CancelSync = false;
			FailedDownloadCount = 0;
			SkippedDownloadCount = 0;
			ChangedFileCount = 0;
			UnchangedFileCount = 0;
			ReceivedInstrumentCount = 0;
			try
			{
				SessionRecord profile = SubscriptionManager.Instance != null ? SubscriptionManager.Instance.CurrentProfile : null;
				if (profile == null)
					return;
				foreach (ServerPath path in paths)
				{
					if (CancelSync)
						break;
					SyncPath(profile, deviceId, readOnly, path, progress, remoteOnly);
				}
			}
			catch (Exception ex)
			{
				Log.Error("AppCore.Sync: {0}", new object[] { ex });
			}
			finally
			{
				isSyncRunning = false;
				Action finished = SyncFinished;
				if (finished != null)
					finished();
			}
		}

		private static void SyncPath(SessionRecord profile, string deviceId, bool readOnly, ServerPath path, Action<ServerPath, int, int> progress, Action<ServerPath, List<UserManifestRequest.Entry>> remoteOnly)
		{
			UserManifestRequest manifest;
			if (AccountApi.GetUserManifest(profile.Name, profile.Key, deviceId, path, out manifest) != ServiceResult.Accepted)
			{
				FailedDownloadCount++;
				return;
			}
			string folder = GetLocalFolder(path);
			Directory.CreateDirectory(folder);
			Dictionary<string, FileInfo> local = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
			if (!readOnly)
			{
				foreach (string file in Directory.GetFiles(folder))
					local[Path.GetFileName(file)] = new FileInfo(file);
			}
			List<UserManifestRequest.Entry> serverOnly = new List<UserManifestRequest.Entry>();
			int total = manifest.Files.Count + local.Count;
			int done = 0;
			foreach (UserManifestRequest.ManifestFile remote in manifest.Files)
			{
				if (CancelSync)
					return;
				FileInfo info;
				string localPath = Path.Combine(folder, remote.Name);
				if (!readOnly && !local.TryGetValue(remote.Name, out info))
				{
					serverOnly.Add(remote);
				}
				else if (File.Exists(localPath) && new FileInfo(localPath).LastWriteTimeUtc.Ticks == remote.Modified.ToUniversalTime().Ticks)
				{
					UnchangedFileCount++;
				}
				else if (!readOnly && local[remote.Name].LastWriteTimeUtc > remote.Modified.ToUniversalTime())
				{
					// uploaded below with the other newer local files
				}
				else
				{
					UserFileRequest file;
					ServiceResult result = AccountApi.DownloadUserFile(profile.Name, profile.Key, deviceId, path, remote.Name, out file);
					if (result == ServiceResult.Accepted && file.Data != null)
					{
						File.WriteAllBytes(localPath, file.Data);
						File.SetLastWriteTimeUtc(localPath, remote.Modified.ToUniversalTime());
						ChangedFileCount++;
						if (path == ServerPath.Instruments)
							ReceivedInstrumentCount++;
					}
					else if (result == ServiceResult.Accepted)
					{
						SkippedDownloadCount++;
					}
					else
					{
						FailedDownloadCount++;
					}
				}
				local.Remove(remote.Name);
				done++;
				if (progress != null)
					progress(path, done, total);
			}
			foreach (FileInfo info in local.Values)
			{
				if (CancelSync)
					return;
				UserManifestRequest.ManifestFile remote = manifest.FindFile(info.Name);
				if (remote == null || info.LastWriteTimeUtc > remote.Modified.ToUniversalTime())
				{
					UserFileRequest file;
					if (AccountApi.UploadUserFile(profile.Name, profile.Key, deviceId, path, info.LastWriteTimeUtc.Ticks, info.Name, out file) == ServiceResult.Accepted)
						ChangedFileCount++;
				}
				done++;
				if (progress != null)
					progress(path, done, total);
			}
			if (serverOnly.Count > 0 && remoteOnly != null)
				remoteOnly(path, serverOnly);
		}

		private static string GetItem(JsonObject json, string key)
		{
			string value;
			return json.TryGetValue(key, out value) ? value : null;
		}

		private static List<JsonObject> GetList(JsonObject json, string key)
		{
			List<JsonObject> list;
			if (json.NestedObjects != null && json.NestedObjects.TryGetValue(key, out list))
				return list;
			return new List<JsonObject>();
		}

		private static DateTime ParseTicks(string value)
		{
			long ticks;
			if (value != null && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
				return new DateTime(ticks, DateTimeKind.Utc);
			return DateTime.MinValue;
		}

		/// <summary>
		/// The devices of a user: request fields UserName and Password; WriteRequest writes the
		/// request, ReadResponse reads the answer.
		/// </summary>
		public class DeviceListRequest
		{
			public string UserName;

			public string Password;

			public List<Waypoint2> Devices = new List<Waypoint2>();

			public void WriteRequest(JsonObject json)
			{
				json.Add("id", UserName);
				json.Add("cfg", Password);
			}

			public void ReadResponse(JsonObject json)
			{
				Devices.Clear();
				foreach (JsonObject item in GetList(json, "devices"))
				{
					Devices.Add(new Waypoint2
					{
						DeviceId = GetItem(item, "dev"),
						LastUpdated = ParseTicks(GetItem(item, "upd")),
					});
				}
			}

			/// <summary>
			/// One device of the user and when it last synced.
			/// </summary>
			public class Waypoint2
			{
				public string DeviceId;

				public DateTime LastUpdated;
			}
		}

		/// <summary>
		/// The files a device keeps under one path: UserName, Password, DeviceId, Folder (the path);
		/// WriteRequest writes the request, ReadResponse reads the answer.
		/// </summary>
		public class UserManifestRequest
		{
			public string UserName;

			public string Password;

			public string DeviceId;

			public ServerPath Folder;

			public List<ManifestFile> Files = new List<ManifestFile>();

			public void WriteRequest(JsonObject json)
			{
				json.Add("id", UserName);
				json.Add("cfg", Password);
				json.Add("dev", DeviceId);
				json.Add("path", Folder.ToString());
			}

			public void ReadResponse(JsonObject json)
			{
				Files.Clear();
				foreach (JsonObject item in GetList(json, "files"))
				{
					long size;
					long.TryParse(GetItem(item, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
					Files.Add(new ManifestFile
					{
						Name = GetItem(item, "name"),
						Size = size,
						Modified = ParseTicks(GetItem(item, "date")),
					});
				}
			}

			public ManifestFile FindFile(string name)
			{
				foreach (ManifestFile file in Files)
				{
					if (string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase))
						return file;
				}
				return null;
			}

			public class Entry
			{
				public string Name;

				public long Size;
			}

			public class ManifestFile : Entry
			{
				public DateTime Modified;
			}
		}

		/// <summary>
		/// One user file: UserName, Password, DeviceId, Folder (the path), FileDate (UTC ticks),
		/// FileName; WriteRequest writes the request (with the file's content for an upload),
		/// ReadResponse reads the answer (the content of a download into Data).
		/// </summary>
		public class UserFileRequest
		{
			public string UserName;

			public string Password;

			public string DeviceId;

			public ServerPath Folder;

			public long FileDate;

			public string FileName;

			public byte[] Data;

			public void WriteRequest(JsonObject json)
			{
				json.Add("id", UserName);
				json.Add("cfg", Password);
				json.Add("dev", DeviceId);
				json.Add("path", Folder.ToString());
				json.Add("name", FileName);
				if (FileDate != 0)
				{
					json.Add("date", FileDate.ToString(CultureInfo.InvariantCulture));
					string localPath = Path.Combine(GetLocalFolder(Folder), FileName);
					// URL-safe base64: the JSON writer of JsonObject does not write '/' as it is.
					json.Add("data", Convert.ToBase64String(File.ReadAllBytes(localPath)).Replace('+', '-').Replace('/', '_'));
				}
			}

			public void ReadResponse(JsonObject json)
			{
				string data = GetItem(json, "data");
				Data = data != null ? Convert.FromBase64String(data.Replace('-', '+').Replace('_', '/')) : null;
			}
		}
	}
}
