using System;
using System.Drawing;
using System.IO;
using System.Text;
using lorriRo;
using Xunit;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// The winds-aloft and radar downloads against stubs/dataserver (it serves any file of its
	/// folder). Their server addresses (Winds.Database.DownloadURL, Radar.Client.DownloadURL) point
	/// at the stand-in.
	/// </summary>
	[Collection("device")]
	public class WeatherDownloadTests
	{
		[Fact]
		public void WindsIndexAndZippedDataFilesAreDownloadedAndInstalled()
		{
			using (StandIn server = new StandIn("dataserver/dataserver.py"))
			{
				// The index: header, timestamp, count, then "name:H" (always kept); each name is
				// fetched as name.zip and its .wx.dat files are installed.
				DateTime stamp = DateTime.UtcNow.AddHours(-1);
				File.WriteAllText(Path.Combine(server.Root, "windswinds.index"), "*var/winsI\n" + stamp.ToString("yyyyMMddHHmmss") + "\n1\nw1:H\n");
				StandIn.Zip(Path.Combine(server.Root, "windsw1.zip"), "w1_a.wx.dat", Encoding.ASCII.GetBytes("winds"));
				Winds.Database.DownloadURL = server.Url + "/winds%Ext%/";

				Winds.Database database = Winds.Database.Instance;
				database.UpdateDataFiles();

				Assert.Equal("winds", File.ReadAllText(Winds.Database.DataFolder + "w1_a.wx.dat"));
				Assert.StartsWith("*var/winsI", File.ReadAllText(Winds.Database.DataFolder + "wind.index"));
				Assert.Equal(stamp.ToString("yyyyMMddHHmmss"), database.TimeStamp.ToString("yyyyMMddHHmmss"));
			}
		}

		[Fact]
		public void AWindsIndexWhoseDataFilesAllFailKeepsTheInstalledForecast()
		{
			using (StandIn server = new StandIn("dataserver/dataserver.py"))
			{
				string index = Path.Combine(server.Root, "windswinds.index");
				string installed = DateTime.UtcNow.AddHours(-3).ToString("yyyyMMddHHmmss");
				File.WriteAllText(index, "*var/winsI\n" + installed + "\n1\nw2:H\n");
				StandIn.Zip(Path.Combine(server.Root, "windsw2.zip"), "w2_a.wx.dat", Encoding.ASCII.GetBytes("installed winds"));
				Winds.Database.DownloadURL = server.Url + "/winds%Ext%/";
				Winds.Database database = Winds.Database.Instance;
				database.UpdateDataFiles();

				// A newer index whose data file the server does not have.
				File.WriteAllText(index, "*var/winsI\n" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "\n1\nw2:H\n");
				File.Delete(Path.Combine(server.Root, "windsw2.zip"));
				database.UpdateDataFiles();

				Assert.Equal("installed winds", File.ReadAllText(Winds.Database.DataFolder + "w2_a.wx.dat"));
				Assert.Equal(installed, database.TimeStamp.ToString("yyyyMMddHHmmss"));
			}
		}

		[Fact]
		public void ARadarFrameIsFetchedZippedAndInflatedUnderItsFinalName()
		{
			using (StandIn server = new StandIn("dataserver/dataserver.py"))
			{
				Radar.Region region = Radar.Client.Regions[1];
				string frame = region.Images.GetFileName(new Radar.ImageSet.Frame("20240101_1230"));
				// A frame as BinImage reads it: version, width, height, pixels, bytes.
				MemoryStream bin = new MemoryStream();
				using (BinaryWriter w = new BinaryWriter(bin))
				{
					w.Write(Radar.BinImage.FormatVersion);
					w.Write(2); w.Write(1); w.Write(2); w.Write(0); w.Write(-1); w.Write(0);
				}
				// The code swaps "/Data/NEXRAD/" in its address for the region's folder and the file.
				Radar.Client.DownloadURL = server.Url + "/radar/Data/NEXRAD/";
				StandIn.Zip(Path.Combine(server.Root, "radar" + region.Prefix.ToLower(), frame + ".tmp"), "frame", bin.ToArray());
				// (Region.DeserializeFromTextLine, which runs these steps per frame, checks its
				// region folder "NEXRAD\<prefix>\" with managed path calls that don't take
				// backslashes under Mono, so the steps are run here into a plain folder.)
				string folder = Constants.WxDataDir + "radar" + Path.DirectorySeparatorChar;
				Directory.CreateDirectory(folder);

				Stream zip = Radar.Client.DownloadFromZipStreamFromServer(Radar.Client.DownloadURL, folder, region.Prefix + "/", frame + ".tmp", 0L);
				Assert.True(Radar.Region.InflateDownloadToFile(zip, folder, frame + ".tmp"));

				Assert.False(File.Exists(folder + frame + ".tmp"));
				Size size;
				Assert.True(new Radar.ImageSet.Frame("20240101_1230").LoadBitmap(folder + frame, false, 1, out size));
				Assert.Equal(new Size(2, 1), size);
			}
		}
	}
}
