using System;
using System.IO;
using lorriRo;
using lorriRo.Updating;
using Xunit;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// The data update against stubs/dataserver: the manifest download (zipped, as the server
	/// sends it) and a component file fetched with its checksum check, through Manifest and
	/// DataUpdateManager. The code's settings (AppSettings.ProcessFile / OverrideFile, which the
	/// settings file beside the exe overrides) point at the stand-in.
	/// </summary>
	public class DataUpdateTests
	{
		[Fact]
		public void ManifestAndComponentFileComeFromTheServer()
		{
			using (StandIn server = new StandIn("dataserver/dataserver.py"))
			{
				string content = new string('x', 3000) + "2020.10.1";
				Directory.CreateDirectory(Path.Combine(server.Root, "navi"));
				File.WriteAllText(Path.Combine(server.Root, "navi", "dataversion.txt"), content);

				Manifest published = new Manifest();
				ComponentGroup group = new ComponentGroup(GroupCode.Software);
				Component component = group.GetOrCreateComponent("navi", "navi");
				component.Files.Add(new ComponentFile { FileName = "dataversion.txt", SerializedRelativeFilePath = "dataversion.txt", Filesize = content.Length, Version = "2020.10.1", FileDateTime = new DateTime(2020, 10, 1) });
				published.ComponentGroups.Add(group);
				published.Save(Path.Combine(server.Root, "manifest.xml"));

				bool online;
				Manifest manifest = Manifest.DownloadManifestFromServer(server.Url + "/manifest?v=", out online);
				Assert.True(online);
				Assert.NotNull(manifest);
				Component received = manifest.ComponentGroups[0].Components[0];
				Assert.Same(manifest.ComponentGroups[0], received.ParentComponentGroup);
				Assert.Equal("2020.10.1", received.Version);
				Assert.Equal(content.Length, received.Size);

				AppSettings.OverrideFile = server.Url + "/file?dir=" + StringTable.Lookup(90425) + "&file=" + StringTable.Lookup(11197) + "&group=" + StringTable.Lookup(90413) + "&v=";
				DataUpdateManager manager = new DataUpdateManager();
				manager.IsSilent = true;
				ComponentFile file = received.Files[0];
				string local = Path.Combine(server.Device, "dataversion.txt");
				Assert.Equal(DownloadResult.Success, manager.DownloadFile(manifest.ComponentGroups[0].GroupName, received.ComponentDir, file, Constants.TempDir, file.Filesize, local));
				Assert.Equal(content, File.ReadAllText(Path.Combine(Constants.TempDir, "dataversion.txt")));
			}
		}
	}
}
