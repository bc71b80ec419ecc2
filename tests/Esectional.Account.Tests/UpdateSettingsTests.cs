using System.IO;
using System.Linq;
using lorriRo;
using Xunit;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// The data-update settings file beside the exe (stubs/dataserver/S89995): each line a key,
	/// the separator and a value, read when the update settings come up.
	/// </summary>
	[Collection("device")]
	public class UpdateSettingsTests
	{
		[Fact]
		public void SettingsFileLinesGiveTheValuesAfterTheSeparator()
		{
			// The manifest line of the file, as the settings read it: the value starts after the
			// whole separator, and the code's suffix follows it.
			string separator = StringTable.Lookup(14087);
			string line = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Log.GetRunningFilename()), StringTable.Lookup(89995)))
				.Single(l => l.StartsWith(StringTable.Lookup(90104) + separator));
			Assert.Equal(line.Substring(line.IndexOf(separator) + separator.Length) + StringTable.Lookup(90065), AppSettings.ProcessFile);
			Assert.StartsWith("http://127.0.0.1:", AppSettings.ProcessFile);
		}
	}
}
