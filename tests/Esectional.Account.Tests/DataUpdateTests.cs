using System;
using System.IO;
using lorriRo;
using lorriRo.Updating;
using Xunit;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// The data update against stubs/dataserver: the manifest download (zipped, as the server sends
	/// it), then DataUpdateManager's download of the selected groups with the checksum check, the
	/// inflate of a zipped component file and its install into the data folder; and a cancelled
	/// run. The addresses are the program's own: the settings file shipped beside the exe
	/// (stubs/dataserver/S89995) points them at the stand-in on 127.0.0.1, on the port it names.
	/// RefreshManifest's subscription filter stays in force: the test begins behind it, with the
	/// manifest address RefreshManifest takes and the manifest it would have filtered.
	/// </summary>
	[Collection("device")]
	public class DataUpdateTests
	{
		[Fact]
		public void SelectedGroupsAreDownloadedInflatedAndInstalledUnlessCancelled()
		{
			using (StandIn server = new StandIn("dataserver/dataserver.py", port: new Uri(AppSettings.ProcessFile).Port))
			{
				// Published: one component "navi" whose file is a zip holding dataversion.txt, large
				// and random enough that the download checks the server's checksum.
				byte[] content = new byte[4000];
				new Random(1).NextBytes(content);
				string zip = Path.Combine(server.Root, "navi", "data.zip");
				StandIn.Zip(zip, "dataversion.txt", content);

				Manifest published = new Manifest();
				ComponentGroup group = new ComponentGroup(GroupCode.Software);
				Component component = group.GetOrCreateComponent("navi", "navi");
				component.Files.Add(new ComponentFile { FileName = "data.zip", SerializedRelativeFilePath = "data.zip", Filesize = new FileInfo(zip).Length, Version = "2020.10.1", FileDateTime = new DateTime(2020, 10, 1) });
				published.ComponentGroups.Add(group);
				published.Save(Path.Combine(server.Root, "manifest.xml"));

				// The one folder given here: the program's temporary folder is named by hidden
				// strings without the separator the code's "TempDir + name" joins assume, and the
				// update refuses (IsInsideDirectory) files named so as outside it.
				string tempDir = Constants.TempDir;
				Constants.TempDir = Path.Combine(ProgramStart.Device, "temp") + Path.DirectorySeparatorChar;
				bool online;
				Manifest manifest = Manifest.DownloadManifestFromServer(AppSettings.ProcessFile, out online);
				Assert.True(online);
				Component received = manifest.ComponentGroups[0].Components[0];
				Assert.Same(manifest.ComponentGroups[0], received.ParentComponentGroup);
				Assert.Equal("2020.10.1", received.Version);

				string installed = Path.Combine(Constants.BaseDataDir, "navi", "dataversion.txt");
				File.Delete(installed);

				// A cancelled run stops after the group and installs nothing.
				DataUpdateManager cancelled = new DataUpdateManager { IsSilent = true, Manifest = manifest };
				cancelled.RequestCancel();
				Assert.False(cancelled.DownloadGroups(manifest, 1));
				Assert.False(File.Exists(installed));

				DataUpdateManager manager = new DataUpdateManager { IsSilent = true, Manifest = manifest };
				Assert.True(manager.DownloadGroups(manifest, 1));
				Assert.Equal(content, File.ReadAllBytes(installed));
				Assert.Equal(100, manager.Percent);
				Constants.TempDir = tempDir;
			}
		}
	}
}
