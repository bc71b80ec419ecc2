using System;
using System.IO;
using lorriRo;
using lorriRo.Forms;
using Xunit;

namespace Esectional.Core.Tests
{
	/// <summary>
	/// Program.Main's steps before the WPF window (which can't open under Mono): Constants
	/// initialised into a device folder, then the boot log that MainWindow2 writes to.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void StartPreparesConstantsAndWritesBootLog()
		{
			string device = Path.Combine(Path.GetTempPath(), "esectional-device-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(device);
			// The data-root switch of the command line, as navi.exe's card layout would give it.
			Constants.Initialize(device);

			lorriRo.Application.BootLog bootLog = Program.PrepareStart();
			bootLog.Close();

			Assert.True(Constants.WasInitialized);
			Assert.Equal(device, Constants.SDCard);
			Assert.StartsWith(device, Constants.DataDir);
			Assert.Same(bootLog, lorriRo.Application.BootLog.Instance);
			string bootLogPath = Constants.UserDir + Program.BootLogFileName;
			Assert.True(File.Exists(bootLogPath), bootLogPath);
			Assert.Contains("constants initialized", File.ReadAllText(bootLogPath));
		}
	}
}
