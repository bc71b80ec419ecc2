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
	/// run. The code's settings (AppSettings.OverrideFile, which the settings file beside the exe
	/// overrides) point at the stand-in. RefreshManifest's subscription filter stays in force: the
	/// test begins behind it, with the manifest it would have filtered.
	/// </summary>
	[Collection("device")]
	public class DataUpdateTests
	{
		[Fact]
		public void SelectedGroupsAreDownloadedInflatedAndInstalledUnlessCancelled()
		{
			using (StandIn server = new StandIn("dataserver/dataserver.py"))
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

				bool online;
				Manifest manifest = Manifest.DownloadManifestFromServer(server.Url + "/manifest?v=", out online);
				Assert.True(online);
				Component received = manifest.ComponentGroups[0].Components[0];
				Assert.Same(manifest.ComponentGroups[0], received.ParentComponentGroup);
				Assert.Equal("2020.10.1", received.Version);

				AppSettings.OverrideFile = server.Url + "/file?dir=" + StringTable.Lookup(90425) + "&file=" + StringTable.Lookup(11197) + "&group=" + StringTable.Lookup(90413) + "&v=";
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
			}
		}
	}
}
