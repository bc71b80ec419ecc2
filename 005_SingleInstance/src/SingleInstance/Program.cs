/*
 * Launcher that picks, focuses or starts one navigation application. Main exits if another
 * launcher process is running; otherwise RunNavi takes the target from the launcher's own file
 * name, then from an update package on USB storage, then from a picker of installed apps. Before
 * launching, it waits up to three seconds for any updater to exit. If another app is already
 * running, it brings that app to the front instead of starting a second one. AppInfo takes a
 * snapshot of each known app's install state and window, and each step rebuilds these from a fresh
 * process list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Linq;

namespace SingleInstance
{
    class Program
    {
        /// <summary>
        /// IsAppInList matches these as substrings of process names, so any process whose name
        /// contains either entry counts as an updater.
        /// </summary>
        static string[] UpdatorApps = { "ApNavUpdator.exe", "updater.exe" };
        static lorriRo.Forms.SplashScreen _splashForm = null;
        public enum NavigationApps { Aviation, Streets, Updater };

        /// <summary>
        /// Snapshot of one app taken from the given process list; it does not change if the process
        /// later starts or exits.
        /// </summary>
        public class AppInfo
        {
            public string EXEName;
            public string Path;
            public string Label;
            public bool IsInstalled = false;
            public IntPtr WindowHandle;
            public bool IsRunning = false;
            public NavigationApps AppType;

            public AppInfo(string exeName, string path, string label, NavigationApps appType, System.Collections.Generic.List<Process> processes)
            {
                EXEName = exeName;
                Path = path;
                Label = label;
                AppType = appType;

                // Names are compared case-insensitively, and if several processes match, the last
                // one's window handle wins. IsRunning comes from that handle, so a matching
                // process with no main window is reported as not running.
                foreach (Process p in processes)
                {
                    if (p.ProcessName.ToLower() == exeName.ToLower())
                    {
                        System.Diagnostics.Process theProcess = System.Diagnostics.Process.GetProcessById((int)p.Handle);
                        WindowHandle = theProcess.MainWindowHandle;
                    }
                }
                IsRunning = WindowHandle.ToInt32() == 0 ? false : true;
                // path is concatenated directly, so it must end with a separator, as every
                // LoadAppInfos entry does.
                IsInstalled = System.IO.File.Exists(path + exeName);
            }
        }

        /// <summary>
        /// Returns false after bringing the other process forward when a navi.exe process other
        /// than this one exists. Any exception counts as no other instance, so the launcher
        /// proceeds.
        /// </summary>
        public static bool EnsureSingleInstance()
        {
            try
            {
                List<Process> processes = Process.GetProcesses();

                foreach (Process goProcess in processes)
                {
                    if (goProcess.ProcessName.ToLower() == "navi.exe")
                    {
                        System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetProcessById((int)goProcess.Handle);
                        if (System.Diagnostics.Process.GetCurrentProcess().Id != currentProcess.Id)
                        {
                            Process.SetForegroundWindow(currentProcess.MainWindowHandle);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static void ShowSplash()
        {
            _splashForm = new lorriRo.Forms.SplashScreen();
            _splashForm.Show();
            _splashForm.Refresh();
        }

        static void Main(string[] args)
        {
            Patches.CheckForToolhelpDLL();
            if (!EnsureSingleInstance()) {
                return;
            }
            RunNavi(args);
        }

        /// <summary>
        /// Every failure inside is swallowed, and the launcher simply exits.
        /// </summary>
        private static void RunNavi(string[] args)
        {
            try
            {
                List<Process> processes = Process.GetProcesses();
                // Counts every navi*.exe process, this launcher included, so a second launcher
                // image running alongside makes this one exit.
                int navisCount = NavisCount(processes);
                if (navisCount > 1)
                {
                    return;
                }
                Patches.Execute();
                System.Nullable<NavigationApps> selectedApp = null;
                // The launcher's own file name can fix the app. Names ending navia.exe, navis.exe
                // or naviu.exe pick Aviation, Streets or Updater; any other name leaves the choice
                // open.
                string currentEXE = Process.GetRunningFilename();
                if (currentEXE.ToLower().EndsWith("navia.exe"))
                {
                    selectedApp = NavigationApps.Aviation;
                }
                else if (currentEXE.ToLower().EndsWith("navis.exe"))
                {
                    selectedApp = NavigationApps.Streets;

                }
                else if (currentEXE.ToLower().EndsWith("naviu.exe"))
                {
                    selectedApp = NavigationApps.Updater;
                }

                //User swaps to updater app
                if (!selectedApp.HasValue && UserWantsToRunUpdate(args))
                {
                    selectedApp = NavigationApps.Updater;
                }

                //Display picker if user did not specify an app
                if (!selectedApp.HasValue)
                {
                    // When no app is fixed yet, an app that is already running takes priority over
                    // the picker: it is brought forward and nothing else happens.
                    if (SetFocusIfRunning())
                    {
                        return; //Don't launch another instance
                    }
                    selectedApp = SelectAppToRun();
                }
                if (!selectedApp.HasValue)
                {
                    return; // noop
                }
                // Polls for up to three seconds; launching is refused only if an updater is still
                // present at the end.
                if (IsUpdatorRunning(3, Process.GetProcesses()))
                {
                    MyMessageBox.ShowDialog(null,
                        "Application cannot run right now, it is being updated.",
                        "Please Wait",
                        MyMessageBoxButtons.OK);
                    return;
                }
                // Catches a different app that is already running; SetFocusIfRunning then warns
                // the user and focuses that app instead of launching.
                if (SetFocusIfRunning(selectedApp))
                {
                    return; //Don't launch another instance
                }
                LaunchApp(selectedApp.Value);
                // Keeps the launcher alive while the splash shows, after the 2 s pause inside
                // LaunchApp. _splashForm is set only when Aviation was started, so other apps wait
                // 5 s. For Aviation the wait depends on the device, e.g. lorriRo720 waits 45 s,
                // and the Windows type keeps 5 s.
                int splashSeconds = 5;
                if (_splashForm != null)
                {
                    switch (Constants.DeviceType)
                    {
                        case Constants.DeviceTypeENUM.lorriRo740:
                            splashSeconds = 20; break;
                        case Constants.DeviceTypeENUM.lorriRo720:
                            splashSeconds = 45; break;
                        case Constants.DeviceTypeENUM.lorriRo700:
                            splashSeconds = 60; break;
                        case Constants.DeviceTypeENUM.lorriRo520:
                            splashSeconds = 45; break;
                    }
                }
                Thread.Sleep(splashSeconds * 1000);
            }
            catch (Exception)
            {
            }
        }

        private static int NavisCount(List<Process> processes)
        {
            int count = 0;
            foreach (Process p in processes)
            {
                string processName = p.ProcessName.ToLower();
                if (processName.StartsWith("navi") && processName.EndsWith(".exe"))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Each Path sits under SDCard with a trailing backslash, and Aviation and Updater share
        /// the navi folder. The list order decides which running app SetFocusIfRunning focuses.
        /// </summary>
        public static List<AppInfo> LoadAppInfos(List<Process> processes)
        {
            var appInfos = new List<AppInfo>();
            appInfos.Add(new AppInfo("esectional.exe", Constants.SDCard + "navi\\", "Aviation", NavigationApps.Aviation, processes));
            appInfos.Add(new AppInfo("lorriRoStreets.exe", Constants.SDCard + "lorriRoStreets\\", "Street", NavigationApps.Streets, processes));
            appInfos.Add(new AppInfo("updater.exe", Constants.SDCard + "navi\\", "Updater", NavigationApps.Updater, processes));
            return appInfos;
        }

        /// <summary>
        /// Returns null when nothing is installed or the picker closes without a matching choice; a
        /// single installed app is returned without showing the picker.
        /// </summary>
        private static NavigationApps? SelectAppToRun()
        {
            var appInfos = LoadAppInfos(Process.GetProcesses());
            var installedApps = new List<AppInfo>();

            //Hide updater app unless it's running
            foreach (AppInfo appInfo in appInfos)
	        {
                // Updater is left out in every case, so only Aviation and Streets can reach the
                // picker.
                if (appInfo.IsInstalled && appInfo.AppType != NavigationApps.Updater)
                {
                    installedApps.Add(appInfo);
                }
            }
        

            if (installedApps.Count == 0)
            {
                MyMessageBox.ShowDialog(null,
                    "Navigation apps not installed",
                    "Not Installed",
                    MyMessageBoxButtons.OK);
                return null; // Don't do anything if nothing is installed
            }

            if (installedApps.Count == 1)
            {
                return installedApps[0].AppType;
            }
            else
            {
                var selectApp = new SelectApp();
                foreach (AppInfo appInfo in installedApps)
                {
                    // Options are keyed by full executable path, and the loop below uses the same
                    // key to map the choice back to an app type.
                    selectApp.AddOption(appInfo.Path + appInfo.EXEName, appInfo.Label);
                }
                selectApp.ShowDialog();
                string selectedEXE = selectApp.SelectedEXE;
                selectApp.Dispose();
                selectApp = null;
                foreach (AppInfo appInfo in installedApps)
                {
                    if ((appInfo.Path + appInfo.EXEName) == selectedEXE)
                    {
                        return appInfo.AppType;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true whenever any known app is running, after focusing the first one in
        /// LoadAppInfos order. If selectedApp is given and differs from that app, the user is told
        /// to close it first, but the running app is still focused and true still blocks the
        /// launch.
        /// </summary>
        private static bool SetFocusIfRunning(NavigationApps? selectedApp = null)
        {
            var appInfos = LoadAppInfos(Process.GetProcesses());
            foreach (AppInfo appInfo in appInfos) {
                if (appInfo.IsRunning)
                {
                    if (selectedApp.HasValue && selectedApp != appInfo.AppType)
                    {
                        MyMessageBox.ShowDialog(null,
                            "You must close the other navigation app before running a new one",
                            "Close required",
                            MyMessageBoxButtons.OK);
                    }
                    Process.SetForegroundWindow(appInfo.WindowHandle);
                    return true;
                }
            }
            return false;
        }

        private static bool StreetsLicenseInstalled()
        {
            // Streets counts as licensed when its license folder holds at least one .lyc file.
            string licenseDir = Constants.SDCard + "lorriRoStreets\\license\\";
            if (Directory.Exists(licenseDir) && Directory.GetFiles(licenseDir, "*.lyc").Length > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlicensed Streets shows only the purchase message and returns. Licensed Streets has its
        /// GPS settings corrected first, Aviation shows the splash before starting, and every
        /// launch pauses 2 s before returning.
        /// </summary>
        private static void LaunchApp(NavigationApps selectedApp)
        {
            var appInfos = LoadAppInfos(Process.GetProcesses());
            foreach (AppInfo appInfo in appInfos)
            {
                if (selectedApp == appInfo.AppType)
                {
                    if (selectedApp == NavigationApps.Streets && !StreetsLicenseInstalled())
                    {
                       MyMessageBox.ShowDialog(null,
                            "Please contact Example Avionics if you wish install this feature.  lorriRo Streets is available for purchase in the online Shop at www.shop.example, or by placing a phone order at 555-0100.  Following your order, we will send you a new SD card with lorriRo Streets.\r\n\r\nNote: A current data subscription is required for the lorriRo Streets Upgrade process.",
                            "** lorriRo Streets not installed **",
                             MyMessageBoxButtons.OK);
                        return;
                    }
                    if (appInfo.AppType == NavigationApps.Streets) {
                        FixStreetsINI(appInfo);
                    }

                    if (appInfo.AppType == NavigationApps.Aviation)
                    {
                        ShowSplash();
                    }

                        Process.LaunchApp(appInfo.Path + appInfo.EXEName, "", false);
                        Thread.Sleep(2000);
                    return;
                }
            }
        }

        /// <summary>
        /// Makes sure the GPS port and baud rate in the app's SYS.txt file match the device type.
        /// </summary>
        /// <param name="appInfo"></param>
        private static void FixStreetsINI(AppInfo appInfo) {
            string tokenFile = Path.Combine(appInfo.Path, "sys.txt");
            if (File.Exists(tokenFile)) {
                lorriRo.Core.Platforms.Windows.INI staticSettingsFile = new lorriRo.Core.Platforms.Windows.INI(appInfo.Path + "SYS.txt");
                // The defaults are port 2 at 9600 baud; lorriRo740 uses port 1 at 57600 baud.
                string idealGPSPort = "2";
                string idealGPSBaud = "9600";
                if (Constants.DeviceType == Constants.DeviceTypeENUM.lorriRo740) {
                    idealGPSPort = "1";
                    idealGPSBaud = "57600";
                }
                string val520Port = staticSettingsFile.ReadValue("gps", "port");
                string val520Baud = staticSettingsFile.ReadValue("gps", "baud");

                // The file is saved only when either value differs, so a file that already matches
                // is left untouched.
                if (val520Port != idealGPSPort || val520Baud != idealGPSBaud) {//always force it to be correct
                    staticSettingsFile.AddOrUpdateValue("gps", "port", idealGPSPort);
                    staticSettingsFile.AddOrUpdateValue("gps", "baud", idealGPSBaud);
                    staticSettingsFile.Save();
                }
            }
        }

        /// <summary>
        /// An argument equal to noupdatecheck, in any letter case, skips the search. Otherwise the
        /// scan stops at the first USB folder holding a file matching lorriRoUpdatePackage*.zip,
        /// and the method returns true only if the user answers Yes.
        /// </summary>
        private static bool UserWantsToRunUpdate(string[] args)
        {

            bool ignoreIt = false;
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (!String.IsNullOrEmpty(arg) && arg.ToLower() == "noupdatecheck")
                    {
                        ignoreIt = true;
                    }
                }
            }
            if (!ignoreIt)
            {
                bool updatePackagePresent = false;

                // Directory errors are ignored; the flag keeps whatever it held when the error
                // occurred.
                try
                {
                    foreach (string dir in Constants.UsbDirs)
                    {
                        if (Directory.Exists(dir))
                        {
                            updatePackagePresent = Directory.GetFiles(dir, "lorriRoUpdatePackage*.zip").Length > 0;
                            if (updatePackagePresent)
                            {
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }

                if (updatePackagePresent &&
                        MyMessageBox.ShowDialog(null,
                            "An update package has been found.  Would you like to install it now?",
                            "Install Update Package?",
                            MyMessageBoxButtons.YesNo,
                            PopupLocation.Center) == DialogResult.Yes)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls every 500 ms until the deadline passes or no updater is seen, then decides from
        /// the last snapshot. For example, with testSeconds 3 and an updater that stays up, it
        /// makes about six polls and returns true.
        /// </summary>
        private static bool IsUpdatorRunning(int testSeconds, List<Process> processes)
        {
            DateTime final = DateTime.Now.AddSeconds(testSeconds);
            while (DateTime.Now < final && IsAppInList(processes, UpdatorApps))
            {
                Thread.Sleep(500);
                processes = Process.GetProcesses();
            }
            return IsAppInList(processes, UpdatorApps);
        }

        private static bool IsAppInList(System.Collections.Generic.List<Process> processes, string[] appNames)
        {
            foreach (Process p in processes)
            {
                foreach (string appName in appNames)
                {
                    // The match ignores case and can occur anywhere in the name, so a process
                    // whose name merely contains updater.exe counts.
                    if (p.ProcessName.ToLower().Contains(appName.ToLower()))
                        return true;
                }
            }
            return false;
        }
    }
}
