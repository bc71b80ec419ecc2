using System.IO;
using lorriRo;
using Xunit;

namespace Esectional.App.Tests
{
	public class LicenseFileTests
	{
		[Fact]
		public void SavedLicenceReadsBackAndUnreadableFileGivesNull()
		{
			string dir = Path.Combine(Path.GetTempPath(), "app-lic-" + System.Guid.NewGuid().ToString("N"));
			string path = Path.Combine(dir, "help2.exe");
			try
			{
				Assert.True(new UserLicense { SerialNumber = "12345678", FirstName = "UNREGISTERED" }.Save(path));
				Assert.NotEqual("<", ((char)File.ReadAllBytes(path)[0]).ToString());

				UserLicense loaded = UserLicense.Load(path);
				Assert.Equal("12345678", loaded.SerialNumber);
				Assert.False(loaded.VfrExpDate.HasValue);

				File.WriteAllText(path, "not a licence");
				Assert.Null(UserLicense.Load(path));
				Assert.Null(UserLicense.Load(Path.Combine(dir, "missing.exe")));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
