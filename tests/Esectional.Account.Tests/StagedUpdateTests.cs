using System.IO;
using lorriRo;
using Xunit;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// The staged data update at startup (Constants.Initialize ends with
	/// DataSynchronizer.VerifyUpdateState): with the marker file in the user folder, the staging
	/// folder the code names is mirrored into the data folders and the marker is removed.
	/// </summary>
	[Collection("device")]
	public class StagedUpdateTests
	{
		[Fact]
		public void AStagedUpdateIsMirroredIntoTheDataFoldersOnceAtStartup()
		{
			string current = Directory.GetCurrentDirectory();
			string device = StandIn.Device;
			try
			{
				// The staging root is a fixed drive path; here it resolves under the device folder.
				Directory.SetCurrentDirectory(device);
				string staged = Path.Combine(device, DataSynchronizer.DataRootDir, "AirportData");
				Directory.CreateDirectory(staged);
				File.WriteAllText(Path.Combine(staged, "airports.dat"), "new");
				File.WriteAllText(Constants.DataDir + "obsolete.dat", "old");
				string marker = Constants.UserDir + "cache.dat";

				Assert.False(DataSynchronizer.VerifyUpdateState());

				File.WriteAllText(marker, "");
				Assert.True(DataSynchronizer.VerifyUpdateState());
				Assert.False(File.Exists(marker));
				Assert.Equal("new", File.ReadAllText(Constants.DataDir + "airports.dat"));
				Assert.False(File.Exists(Constants.DataDir + "obsolete.dat"));
				Assert.True(DataSynchronizer.UpdateRequired);
				Assert.Equal(1, DataSynchronizer.FilesAdded);
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
		}
	}
}
