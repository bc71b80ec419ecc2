using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using lorriRo.Core.Licensing;
using lorriRo.Updating;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// One test per job of updater.exe, each run in the updater's own process on a device folder of its own
    /// (Job.Run). The licence checks stay in force (the server stand-in refuses every licence request and no
    /// licence file exists), so each job is run from the step past the check, with the device's licence as the
    /// checked step would have left it in memory, and the temp folder the step after it prepares.
    /// </summary>
    public class UpdaterJobs
    {
        private static lorriRo.Updating.Updater UpdaterPastLicenceCheck(string serial, bool ifr)
        {
            var updater = new lorriRo.Updating.Updater();
            Private.Call(updater, "CleanTempFolder");
            var licence = new UserLicense { SerialNumber = serial, VfrExpDate = DateTime.UtcNow.AddYears(1) };
            if (ifr)
                licence.IfrExpDate = licence.VfrExpDate;
            Private.Set(updater, "_license", licence);
            return updater;
        }

        private static void WriteZip(string path, params string[] namesAndTexts)
        {
            if (Path.GetDirectoryName(path) != "") // "" for a file named the device's way in its card's root
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = new ZipOutputStream(File.Create(path)) { NameTransform = null }) // names kept as given
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    byte[] data = System.Text.Encoding.ASCII.GetBytes(namesAndTexts[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
        }

        [Fact]
        public void InternetUpdate_InstallsWhatDiffersFromTheServer()
        {
            Job.Run(InternetUpdate_InstallsWhatDiffersFromTheServer_Job);
        }

        private static void InternetUpdate_InstallsWhatDiffersFromTheServer_Job()
        {
            Device.Write(Device.Card, "navi/softwareversion.txt", "9.0");
            Device.Write(Device.Card, "data/dataversion.txt", "2020-01");
            Device.Write(Device.Server, "navi/softwareversion.txt", "9.1");
            Device.Write(Device.Server, "navi/app.bin", new string('x', 600000)); // past 500000 bytes the CRC skips blocks
            Device.Write(Device.Server, "data/dataversion.txt", "2020-01");
            WriteZip(Device.Server + "wxdata/weather.zip", "metars.bin", "METAR KXYZ", "weatherversion.txt", "7", @"..\..\escaped.txt", "x");
            MemoryStream unused;
            ManifestBuilder.BuildManifestForServer(Device.Server + "manifest2.xml", Device.Server, false, out unused, false, 3, false, false);

            // UpdateFromInternet past the licence step: the manifest, the comparison, the selector, the install.
            var updater = UpdaterPastLicenceCheck("FL1230612", false);
            bool connected;
            Manifest server = Manifest.DownloadManifestFromServer(UpdaterConstants.ServerManifestRequestUrl + "?manver=3", out connected);
            Manifest local = ManifestBuilder.BuildManifestForInstall(3);
            var changes = (Manifest)Private.Call(updater, "GetChangesManifest", local, server);
            Assert.Equal(new[] { "software", "wxdata" }, changes.ComponentGroups.Select(g => g.GroupName).OrderBy(n => n));

            lorriRo.Updating.Updater.SelectorForm = (UpdateSelectorForm)Activator.CreateInstance(typeof(UpdateSelectorForm), true);
            using (var user = new User(f => { if (f is UpdateSelectorForm) Private.Click(f, "butInstall"); return f is UpdateSelectorForm; }))
            {
                lorriRo.Updating.Updater.SelectorForm.ShowDialog(null, updater, local, changes, server);
                Assert.Empty(user.Messages);
            }
            lorriRo.Updating.Updater.SelectorForm.Dispose();
            lorriRo.Updating.Updater.SelectorForm = null;

            Assert.Equal("9.1", File.ReadAllText(Device.Card + "navi/softwareversion.txt"));
            Assert.Equal(600000, new FileInfo(Device.Card + "navi/app.bin").Length);
            Assert.Equal("METAR KXYZ", File.ReadAllText(Device.Card + "wxdata/metars.bin"));
            Assert.Empty(Directory.GetFiles(Device.Card + "temp"));
            Assert.Empty(Directory.GetFiles(Environment.CurrentDirectory, "escaped.txt", SearchOption.AllDirectories));
        }
    
        // A download whose connection drops part way resumes from what was written, with startpos.
        [Fact]
        public void Download_ResumesAfterADroppedConnection()
        {
            byte[] file = new byte[3000000];
            new Random(1).NextBytes(file);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var requests = new List<string>();
            var server = Task.Run(() =>
            {
                for (int i = 0; i < 2; i++)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        requests.Add(reader.ReadLine());
                        while (reader.ReadLine() != "") { }
                        var startpos = Regex.Match(requests[i], "startpos=([0-9]+)");
                        int start = startpos.Success ? int.Parse(startpos.Groups[1].Value) : 0;
                        byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + (file.Length - start) + "\r\nConnection: close\r\n\r\n");
                        stream.Write(header, 0, header.Length);
                        stream.Write(file, start, i == 0 ? 2500000 : file.Length - start); // the first connection drops
                    }
            });
            string target = Path.GetTempFileName();
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/download?file=big.bin";
                var download = Task.Run(() => (bool)Private.Call(typeof(lorriRo.Utils.Downloader), "_DownloadFile", url, target, null, 0L));
                Assert.True(download.Wait(60000), "the download never ended");
                Assert.True(download.Result);
                Assert.True(server.Wait(10000));
                Assert.Contains("startpos=", requests[1]);
                Assert.Equal(file, File.ReadAllBytes(target));
            }
            finally
            {
                listener.Stop();
                File.Delete(target);
            }
        }

        // A weather zip that holds a folder entry unzips whole: the folder is made and the file under it written.
        [Fact]
        public void Download_UnzipsAZipWithAFolderEntry()
        {
            Job.Run(Download_UnzipsAZipWithAFolderEntry_Job);
        }

        private static void Download_UnzipsAZipWithAFolderEntry_Job()
        {
            WriteZip(Device.Server + "wxdata/weather.zip", "radar/", "", "radar/tiles.bin", "RADAR");
            string url = UpdaterConstants.DownloadUrl.Replace("[groupname]", "wxdata").Replace("[filename]", "weather.zip").Replace("[componentdir]", "wxdata");
            List<string> unzipped;
            lorriRo.Updating.Updater.SelectorForm = (UpdateSelectorForm)Activator.CreateInstance(typeof(UpdateSelectorForm), true);
            var result = lorriRo.Utils.Downloader.DownloadAndUnzipFile(url, Device.Card + "wxdata", "weather.zip", "", out unzipped, b => true);
            lorriRo.Updating.Updater.SelectorForm.Dispose();
            lorriRo.Updating.Updater.SelectorForm = null;
            Assert.Equal(lorriRo.Utils.DownloadResult.Success, result);
            Assert.Equal("RADAR", File.ReadAllText(Device.Card + "wxdata/radar/tiles.bin"));
        }

        [Fact]
        public void Selector_SavesTheIgnoreList_SelectsAll_Cancels_AndInstallsWeatherOnly()
        {
            Job.Run(Selector_SavesTheIgnoreList_SelectsAll_Cancels_AndInstallsWeatherOnly_Job);
        }

        private static void Selector_SavesTheIgnoreList_SelectsAll_Cancels_AndInstallsWeatherOnly_Job()
        {
            Device.Write(Device.Card, "navi/softwareversion.txt", "9.0");
            Directory.CreateDirectory(Device.Card + "user"); // a card in use has its user folder
            Device.Write(Device.Server, "navi/softwareversion.txt", "9.1");
            WriteZip(Device.Server + "wxdata/weather.zip", "metars.bin", "METAR KXYZ");
            MemoryStream unused;
            ManifestBuilder.BuildManifestForServer(Device.Server + "manifest2.xml", Device.Server, false, out unused, false, 3, false, false);
            bool connected;
            Manifest server = Manifest.DownloadManifestFromServer(UpdaterConstants.ServerManifestRequestUrl + "?manver=3", out connected);
            Manifest local = ManifestBuilder.BuildManifestForInstall(3);
            Func<UpdateSelectorForm, lorriRo.Updater.Launcher.DialogForms.MyListItem> software = f =>
                Private.Get<lorriRo.Updater.Launcher.DialogForms.MyCheckList>(f, "lstUpdates").Items.Single(i => ((ComponentGroup)i.Tag).GroupName == "software");
            string selectAll = "";

            // Untick the software row and save; tick and untick "select all"; cancel.
            var updater = UpdaterPastLicenceCheck("FL1230612", false);
            var form = lorriRo.Updating.Updater.SelectorForm = (UpdateSelectorForm)Activator.CreateInstance(typeof(UpdateSelectorForm), true);
            using (var user = new User(f => f == form && form.BeginInvoke(new Action(() =>
            {
                software(form).Value = false;
                Private.Get<System.Windows.Forms.Button>(form, "butSave").PerformClick();
                var all = Private.Get<System.Windows.Forms.CheckBox>(form, "chkSelectAll");
                all.CheckState = System.Windows.Forms.CheckState.Checked; // as a click sets it
                selectAll += software(form).Value;
                all.CheckState = System.Windows.Forms.CheckState.Unchecked;
                selectAll += software(form).Value;
                Private.Get<System.Windows.Forms.Button>(form, "butCancel").PerformClick();
            })) != null))
            {
                Assert.False(form.ShowDialog(null, updater, local, (Manifest)Private.Call(updater, "GetChangesManifest", local, server), server));
                Assert.Equal(new[] { "Saved: Current selections saved", "Cancel Update: Cancel updating the remaining files, are you sure?" }, user.Messages);
            }
            Assert.Equal("TrueFalse", selectAll);
            Assert.Equal(new[] { "group-software" }, File.ReadAllLines(UpdaterConstants.IgnoredUpdateListFilePath));
            Assert.True(Private.Get<bool>(updater, "_cancelRequested"));

            // The next run: the saved list leaves the software row unticked; the weather-only button installs the weather alone.
            local = ManifestBuilder.BuildManifestForInstall(3);
            updater = UpdaterPastLicenceCheck("FL1230612", false);
            form = lorriRo.Updating.Updater.SelectorForm = (UpdateSelectorForm)Activator.CreateInstance(typeof(UpdateSelectorForm), true);
            bool softwareTicked = true;
            using (var user = new User(f => { if (f == form) { softwareTicked = software(form).Value; Private.Click(form, "butInstallWeatherOnly"); } return f == form; }))
            {
                form.ShowDialog(null, updater, local, (Manifest)Private.Call(updater, "GetChangesManifest", local, server), server);
                Assert.Equal(new string[0], user.Messages);
            }
            lorriRo.Updating.Updater.SelectorForm = null;
            Assert.False(softwareTicked);
            Assert.Equal("METAR KXYZ", File.ReadAllText(Device.Card + "wxdata/metars.bin"));
            Assert.Equal("9.0", File.ReadAllText(Device.Card + "navi/softwareversion.txt"));
        }

        [Fact]
        public void V8Card_IsUpgradedToTheV9Layout()
        {
            Job.Run(V8Card_IsUpgradedToTheV9Layout_Job);
        }

        private static void V8Card_IsUpgradedToTheV9Layout_Job()
        {
            Device.Write(Device.Card, "navi/softwareversion.txt", "8.5");
            Device.Write(Device.Card, "sectionals/denver_north.tif", "old chart");
            Device.Write(Device.Card, "sectionals/detroit_north.tif", "old chart");
            Device.Write(Device.Card, "user/Updates-Ignored.txt", "component-denver"); // the user opted out of Denver under V8
            Device.Write(Device.Card, "lowenroute/enr_l30.tif", "old enroute");
            Device.Write(Device.Server, "navi/softwareversion.txt", "9.0");
            Device.Write(Device.Server, "navi/v9ReleaseMessage.txt", "Version 9 is here.");
            Device.Write(Device.Server, "vfrsec/sec_denver.tif", "new chart");
            Device.Write(Device.Server, "vfrsec/sec_detroit.tif", "new chart");
            Device.Write(Device.Server, "enrlow/enrlow_l30.tif", "new enroute");
            MemoryStream unused;
            ManifestBuilder.BuildManifestForServer(Device.Server + "manifest-v3.xml", Device.Server, false, out unused, false, 3, false, false);

            // UpdateFromInternet past the licence step, for a card whose software is 8.x (manifest version 2).
            var updater = UpdaterPastLicenceCheck("FL1230612", true);
            lorriRo.Updating.Updater.StatusForm = new lorriRo.DialogForms.StatusForm();
            Manifest local = ManifestBuilder.BuildManifestForInstall(2);
            using (var user = new User(f => { if (f is UpdateSelectorForm) Private.Click(f, "butInstall"); return f is UpdateSelectorForm; }))
            {
                Assert.False((bool)Private.Call(updater, "V9UpgradeRequired", local, false));
                Assert.True((bool)Private.Call(updater, "UserWantsV9Upgrade", local, false));
                updater.UpgradingToV9 = true;
                Assert.True((bool)Private.Call(updater, "PerformV9Upgrade", local));
                Assert.Equal(new[] { "Upgrade to Version 9?: Version 9 is here.", "Update Complete: Update Complete." }, user.Messages);
            }
            lorriRo.Updating.Updater.StatusForm.Dispose();

            Assert.False(Directory.Exists(Device.Card + "sectionals"));
            Assert.False(Directory.Exists(Device.Card + "lowenroute"));
            Assert.Equal("new chart", File.ReadAllText(Device.Card + "vfrsec/sec_detroit.tif"));
            Assert.False(File.Exists(Device.Card + "vfrsec/sec_denver.tif"));
            Assert.Equal("new enroute", File.ReadAllText(Device.Card + "enrlow/enrlow_l30.tif"));
            Assert.Equal("9.0", File.ReadAllText(Device.Card + "navi/softwareversion.txt"));
        }

        [Fact]
        public void UpdatePackageOnTheCard_IsRefusedWithoutItsLicence_AndItsGuardedInstallDeploysIt()
        {
            Job.Run(UpdatePackageOnTheCard_IsRefusedWithoutItsLicence_AndItsGuardedInstallDeploysIt_Job);
        }

        private static void UpdatePackageOnTheCard_IsRefusedWithoutItsLicence_AndItsGuardedInstallDeploysIt_Job()
        {
            Device.Write(Device.Server, "data/dataversion.txt", "2021-05");
            MemoryStream manifest;
            ManifestBuilder.BuildManifestForServer(null, Device.Server, true, out manifest, false, 3, false, false);
            manifest.Position = 0;
            string package = Device.Card + "lorriRoUpdatePackage1.zip";
            WriteZip(package, "manifest2.xml", new StreamReader(manifest).ReadToEnd(), "dataversion.txt", "2021-05", @"..\..\escaped.txt", "x");

            var updater = UpdaterPastLicenceCheck("FL1230612", false);
            lorriRo.Updating.Updater.StatusForm = new lorriRo.DialogForms.StatusForm();
            using (var user = new User())
            {
                var found = (System.Collections.Generic.List<string>)Private.Call(updater, "GetZipUpdateOptions");
                Assert.Single(found);
                Assert.False((bool)Private.Call(updater, "InstallUpdateFromZipPackage", found[0]));
                Assert.Equal(new[] { "Failed / Incomplete Update from USB Drive: Invalid license file in update package" }, user.Messages);
                Assert.False(File.Exists(Device.Card + "data/dataversion.txt"));

                // The install the package licence guards: extract each entry to the temp folder, deploy from there.
                using (var zip = new ZipFile(found[0]))
                {
                    var manifestInZip = Manifest.Load((Stream)Private.Call(updater, "DeserializeFromZip", zip, UpdaterConstants.ManifestFileName));
                    foreach (ZipEntry entry in zip)
                        Assert.Equal(!entry.Name.StartsWith(".."), (bool)Private.Call(updater, "ExtractZipFileEntry", entry, zip, global::Constants.TempDir));
                    Private.Call(updater, "DeployRemainingFiles", manifestInZip, true);
                }
            }
            lorriRo.Updating.Updater.StatusForm.Dispose();
            Assert.Equal("2021-05", File.ReadAllText(Device.Card + "data/dataversion.txt"));
            Assert.Empty(Directory.GetFiles(Environment.CurrentDirectory, "escaped.txt", SearchOption.AllDirectories));
        }

        [Fact]
        public void Eject_LocksDismountsAndEjectsTheCardsDrive()
        {
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("USBEJECT_LOG", log);
            try
            {
                Assert.True(lorriRo.Utils.USBEject.EjectDriveIfNeeded(@"E:\sdmmcdisk\"));
                Assert.False(lorriRo.Utils.USBEject.EjectDriveIfNeeded(@"\sdmmcdisk\"));
                Assert.Equal(new[] { "E: lock", "E: dismount", "E: allow removal", "E: eject" }, File.ReadAllLines(log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("USBEJECT_LOG", null);
                File.Delete(log);
            }
        }

        [Fact]
        public void ManifestIsBuiltFromAFolderTree_AndAnOldStylePackageIsMade()
        {
            Job.Run(ManifestIsBuiltFromAFolderTree_AndAnOldStylePackageIsMade_Job);
        }

        private static void ManifestIsBuiltFromAFolderTree_AndAnOldStylePackageIsMade_Job()
        {
            Device.Write(Device.Server, "navi/softwareversion.txt", "9.2");
            Device.Write(Device.Server, "navi/help2.exe", "never listed");
            Device.Write(Device.Server, "data/dataversion.txt", "D1");
            Device.Write(Device.Server, "vfrsec/sec_denver.tif", "chart");
            Device.Write(Device.Server, "wxdata/radar/n0r.bin", "radar");
            Device.Write(Device.Server, "wxdata/weather.zip", "zip");
            MemoryStream unused;
            ManifestBuilder.BuildManifestForServer(Device.Server + "manifest2.xml", Device.Server, false, out unused, false, 3, true, false);

            Manifest m = Manifest.Load(Device.Server + "manifest2.xml");
            Assert.Equal(new[] { "data", "software", "vfrsec", "wxdata" }, m.ComponentGroups.Select(g => g.GroupName).OrderBy(n => n));
            Assert.Equal(new[] { "softwareversion.txt" }, m.GetGroupByName("software").Components.Single().Files.Select(f => f.FileName));
            Assert.Equal("9.2", m.GetGroupByName("software").Components.Single().Files.Single().Version);
            Assert.Equal("sec_denver", m.GetGroupByName("vfrsec").Components.Single().Name);
            Assert.Equal(new[] { "weather.zip" }, m.GetGroupByName("wxdata").Components.SelectMany(c => c.Files).Select(f => f.FileName));

            var creator = new UpdateCreator(Device.Card + "packages", "update.zip");
            Assert.True(creator.AddFile(Device.Server + "data", "dataversion.txt", "data"));
            Assert.False(creator.AddFile(Device.Server + "data", "missing.dat", "data"));
            using (var zip = new ZipFile(creator.Complete()))
            {
                Assert.Equal(new[] { "dataversion.txt", "manifest.xml" }, zip.Cast<ZipEntry>().Select(e => e.Name));
                Assert.Contains("dataversion.txt", new StreamReader(zip.GetInputStream(zip.GetEntry("manifest.xml"))).ReadToEnd());
            }
        }

        [Fact]
        public void LicenceRules_AndTheLicenceServerRefuses()
        {
            Job.Run(LicenceRules_AndTheLicenceServerRefuses_Job);
        }

        private static void LicenceRules_AndTheLicenceServerRefuses_Job()
        {
            var now = new DateTime(2021, 6, 1);
            var vfr = new UserLicense { SerialNumber = "FL1230612", VfrExpDate = now.AddDays(-1), ServerDateUTC = now };
            Assert.True(vfr.HasFullSerialNumber && vfr.HasActiveLicense && !vfr.HasActiveIfrLicense && !vfr.AllowBetaAccess);
            vfr.ServerDateUTC = now.AddDays(2);
            Assert.False(vfr.HasActiveLicense);
            Assert.True(new UserLicense { SerialNumber = "xxxx" }.IsSuperLicense);
            Assert.True(new UserLicense { SerialNumber = "0612" }.HasPartialSerialNumber);

            // IFR groups need an IFR subscription; an "mb" serial gets no airport images.
            var server = new Manifest();
            foreach (var group in new[] { "charts", "enrlow", "vfrsec", "aptimages" })
                server.GetOrCreateComponentGroup(group).GetOrCreateComponent(group, group);
            var changes = (Manifest)Private.Call(UpdaterPastLicenceCheck("MB1230612", false), "GetChangesManifest", new Manifest(), server);
            Assert.Equal(new[] { "vfrsec" }, changes.ComponentGroups.Select(g => g.GroupName));
            changes = (Manifest)Private.Call(UpdaterPastLicenceCheck("FL1230612", true), "GetChangesManifest", new Manifest(), server);
            Assert.Equal(4, changes.ComponentGroups.Count);

            UserLicense fromServer;
            Assert.False(lorriRo.Utils.Downloader.DownloadLicenseFromServer(UpdaterConstants.LicenseFileRequestUrl.Replace("[serial]", "FL1230612"), "FL1230612", out fromServer));
            Assert.Null(fromServer);
        }
}
}