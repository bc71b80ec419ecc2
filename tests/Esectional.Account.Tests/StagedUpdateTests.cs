using System;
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
		public StagedUpdateTests()
		{
			GC.KeepAlive(ProgramStart.Window);
		}

		[Fact]
		public void AStagedUpdateIsMirroredIntoTheDataFoldersOnceAtStartup()
		{
			// The staging root is the user's documents folder, a rooted path, so Path.Combine keeps
			// it as the code names it.
			string staged = Path.Combine(ProgramStart.Device, DataSynchronizer.DataRootDir, "AirportData");
			Directory.CreateDirectory(staged);
			File.WriteAllText(Path.Combine(staged, "airports.dat"), "new");
			// The data folder as the mirror names it (the folder, then the file).
			File.WriteAllText(Path.Combine(Constants.DataDir, "obsolete.dat"), "old");
			string marker = Constants.UserDir + "cache.dat";

			Assert.False(DataSynchronizer.VerifyUpdateState());

			File.WriteAllText(marker, "");
			Assert.True(DataSynchronizer.VerifyUpdateState());
			Assert.False(File.Exists(marker));
			Assert.Equal("new", File.ReadAllText(Path.Combine(Constants.DataDir, "airports.dat")));
			Assert.False(File.Exists(Path.Combine(Constants.DataDir, "obsolete.dat")));
			Assert.True(DataSynchronizer.UpdateRequired);
			Assert.Equal(1, DataSynchronizer.FilesAdded);
		}
	}
}
