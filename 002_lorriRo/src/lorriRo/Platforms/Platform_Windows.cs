/*
 * Implements the Platform services for a Windows PC build. A Windows Forms timer supplies the
 * master tick, which OnTimerTick relays through RaiseTick; the sound and update hooks are empty,
 * and memory, copy and time-zone calls are forwarded to P/Invoke declarations in MmAlloc. GUI
 * helpers set the wait cursor, run delegates directly or through MainWindow2, and pump messages.
 * ExitApplication tears the program down in a fixed order (maps and render thread, logs, GPS, file
 * resources, bitmap caches, tracked memory, radio, watchdog threads, main form) and can then
 * launch another executable before Application.Exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using System.Diagnostics;
using System.Drawing;
using lorriRo.Application;

namespace lorriRo.Platforms
{
#region Windows PC
public class Platform_Windows : Platform
{
    #region Timers
    /// <summary>
    /// Exposes the Windows Forms timer through ITimer with explicit members that forward Interval
    /// and Tick to the base class, so ticks arrive on the UI thread's message loop.
    /// </summary>
    public class WinTimer : System.Windows.Forms.Timer
        , ITimer
    {
        public WinTimer() : base() { }

        #region ITimer Members

        int ITimer.Interval
        {
            get { return base.Interval; }
            set { base.Interval = value; }
        }

        event EventHandler ITimer.Tick
        {
            add { this.Tick += value; }
            remove { this.Tick -= value; }
        }

        #endregion
    }
    #endregion

    #region IPlatform Application Methods


    /// <summary>
    /// Creates the timer with a 6 ms interval and hooks OnTimerTick; a Windows Forms timer starts
    /// disabled, so the caller has to start it.
    /// </summary>
    public override ITimer CreateMasterTimer()
    {
        ITimer timer = new WinTimer();
        timer.Tick += OnTimerTick;
        timer.Interval = 6;
        return timer;
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        RaiseTick();
    }

    public Platform_Windows()
    {
    }

    #endregion

    #region Sound
    public override void Beep()
    {
    }

    public override void PlayClick()
    {
    }

    public override void PlaySound(string filename)
    {
    }

    public override void GetSoftwareUpdate()
    {
        return; 
    }

    float _userVolume = 1.0f;
    public override float UserVolume
    {          
        get { return _userVolume; }
        set { _userVolume = value; }
    }
    /// <summary>
    /// Read-only and always equal to UserVolume.
    /// </summary>
    public override float Volume
    {
        get { return _userVolume; }
    }
    #endregion

    #region Platform Memory Management
    /// <summary>
    /// Accepts every pointer.
    /// </summary>
    public override bool ValidateMemoryPointer(IntPtr ptr)
    {
        return true;
    }

    public override IntPtr VirtualAlloc(IntPtr lpAddress, int dwSize, int flAllocationType, int flProtect)
    {
        // ToInt32 narrows the requested address to the 32-bit int parameter the import declares.
        return MmAlloc.VirtualAlloc(lpAddress.ToInt32(), dwSize, flAllocationType, flProtect);
    }

    public override bool VirtualFree(IntPtr lpAddress, int dwSize, int dwFreeType)
    {
        // Drops the block from MemoryManager._Allocations before the native release, whatever that
        // release returns, so the shutdown sweep in ExitApplication will not free it again.
        bool isTracked = MemoryManager._Allocations.ContainsKey(lpAddress);
        if (isTracked)
        {
            MemoryManager._Allocations.Remove(lpAddress);
        }

        return MmAlloc.VirtualFree(lpAddress, dwSize, dwFreeType);
    }

    /// <summary>
    /// Native entry points wrapped by the instance methods of Platform_Windows.
    /// </summary>
    private static class MmAlloc
    {
        [DllImport("Coredll.dll", EntryPoint = "VirtualAlloc")]
        public static extern IntPtr VirtualAlloc(
            int lpAddress,
            int dwSize,
            int flAllocationType,
            int flProtect);

        [DllImport("Coredll.dll", EntryPoint = "VirtualFree")]
        public static extern bool VirtualFree(
            IntPtr lpAddress,
            int dwSize,
            int dwFreeType);

        [DllImport("Coredll.dll", EntryPoint = "VirtualCopy")]
        public static extern bool VirtualCopy(
            IntPtr lpBaseAddress,
            IntPtr lpPhysicalAddress,
            uint dwSize,
            int flProtect);

        [DllImport("cedll.dll", EntryPoint = "MemoryCopy")]
        public static extern void MemoryCopy(
            IntPtr lpvDest,
            IntPtr lpvSrc,
            uint cbSize);

        [DllImport("Coredll.dll", EntryPoint = "SetTimeZoneInformation")]
        public static extern bool SetTimeZoneInformation(
            [In] ref TIME_ZONE_INFORMATION lpTimeZoneInformation);

        [DllImport("Coredll.dll", EntryPoint = "GetTimeZoneInformation")]
        public static extern uint GetTimeZoneInformation(
            out TIME_ZONE_INFORMATION lpTimeZoneInformation);
    }


    #endregion

    #region File IO

    public override void MemoryCopy(IntPtr lpvDest, IntPtr lpvSrc, uint cbSize)
    {
        MmAlloc.MemoryCopy(lpvDest, lpvSrc, cbSize);
    }

    #endregion


    public override bool SetTimeZoneInformation(ref TIME_ZONE_INFORMATION lpTimeZoneInformation)
    {
        return MmAlloc.SetTimeZoneInformation(ref lpTimeZoneInformation);
    }

    public override uint GetTimeZoneInformation(out TIME_ZONE_INFORMATION lpTimeZoneInformation)
    {
        return MmAlloc.GetTimeZoneInformation(out lpTimeZoneInformation);
    }

    #region Resource Disposal
    /// <summary>
    /// Shows the wait cursor through Instance around the action; an exception from the action is
    /// logged and swallowed, and the finally block restores the default cursor either way.
    /// </summary>
    public override void ExecuteLongAction(string reason, Action action)
    {
        try
        {
            Instance.SetWaitCursor(true);
            action();
        }
        catch (Exception)
        {
            Log.Error("Error executing long action {0}:{1}", reason, action);
        }
        finally
        {
            Instance.SetWaitCursor(false);
        }
    }

    public override void SetWaitCursor(bool isWaiting)
    {
        if (isWaiting)
        {
            Cursor.Current = Cursors.WaitCursor;
        }
        else
        {
            Cursor.Current = Cursors.Default;
        }
    }

    #endregion

    #region Recurring GUI Actions

    /// <summary>
    /// With isInvokeRequired, the reason and delegate go to MainWindow2.Instance.Invoke and its
    /// result is returned. Otherwise only a parameterless Action is run, on the calling thread; any
    /// other delegate type is just logged, and this path returns null.
    /// </summary>
    public override object Invoke(string reason, Delegate method, bool isInvokeRequired)
    {
        if (isInvokeRequired)
        {
            return MainWindow2.Instance.Invoke(reason, method);
        }
        else
        {
            Action m = method as Action;
            if (m != null
            )
            {
                m();
            }
            else
            {
                Log.Error("Unknown method type passed to invoke {0}", method);
            }
        }
        return null;
    }

    public override void DoEvents(string reason)
    {
        System.Windows.Forms.Application.DoEvents();
    }

    #endregion

    #region Cursor and Mouse
    /// <summary>
    /// Both properties report the last position recorded in iMouseEventArgs rather than querying
    /// the cursor.
    /// </summary>
    public override Point AbsMousePosition
    {
        get
        {
            return iMouseEventArgs.LastMousePosition;
        }
    }

    public override Point MousePosition
    {
        get
        {
            return iMouseEventArgs.LastMousePosition;
        }
    }

    #endregion

    #region External Process Management
    /// <summary>
    /// Records lastUpdateTime and forces landscape orientation before starting the process; the
    /// application keeps running.
    /// </summary>
    public override void RunExternalProcess(string spanProcessFilename, string spawnProcessCommandLineArgs)
    {
        MainWindow2.lastUpdateTime = Time.Now;
        DisplayOrientation.SetOrientation(DisplayOrientationMode.Landscape);
        System.Diagnostics.Process.Start(spanProcessFilename, spawnProcessCommandLineArgs);
    }

    #endregion 

    #region Application Management
    /// <summary>
    /// Passes no process to ExitApplication, so the application exits without launching anything.
    /// </summary>
    public override void RestartApplication()
    {
        this.ExitApplication(null,null);     
    }

    public override void ExitApplication(string spawnProcessFilename, string spawnProcessCommandLineArgs)
    {
        try
        {
            #region Shutdown Maps

            // Maps are stopped first: the router is flagged, rendering is stopped and any render
            // aborted, then the map worker thread is aborted and waited on until idle.
            if (AppState.MapEventRouter != null)
            {
                AppState.MapEventRouter.IsShuttingDown = true;
            }

            if (AviationMap.Instance != null)
            {
                AviationMap.Instance.StopRendering("Shutting Down", "Exiting Application");
                AviationMap.Instance.AbortInProgressRender("Aborting Render While Shutting Down");
            }

            if (MapWorkingThread.Instance != null)
            {
                MapWorkingThread.Instance.Abort();
                MapWorkingThread.Instance.WaitForIdle(true);
            }
            #endregion

            MainWindow2.lastUpdateTime = Time.Now;
            Log.Info("Terminating process {0} {1}",
                spawnProcessFilename, spawnProcessCommandLineArgs);

            DisplayOrientation.SetOrientation(DisplayOrientationMode.Landscape);
            Log.Flush();

            #region General Termination Messages
            if (AppState.Gps != null)
            {
                AppState.Gps.OnApplicationShutdown();
            }

            FileResource lastResource = null;
            // Waits up to 42 × 100 ms, about 4.2 s, for an active EFIS context to finish, and
            // carries on after that even if it is still active.
            if (EFIS.Instance.IsContextShowing)
            {
                int waitLoops = 0;
                while (EFIS.Instance.IsContextActive && waitLoops < 42)
                {
                    waitLoops++;
                    System.Threading.Thread.Sleep(100);
                }
            }


            // Each resource is disabled in its own try, so one failure is logged and the rest are
            // still disabled; lastResource names the failing one in the warning.
            foreach (KeyValuePair<string, FileResource> fr in FileResource.RegisteredFileResources)
            {
                try
                {
                    lastResource = fr.Value;
                    lastResource.DisableUsage();
                }
                catch (Exception e)
                {
                    Log.Warn("exception disabling usage for {0}:{1}", lastResource, e);
                }
            }
            try
            {
                // The cache memory managers are disposed before the sweep of remaining tracked
                // allocations below.
                if (TileLayer2.BitmapCache._memoryManager != null)
                {
                    TileLayer2.BitmapCache._memoryManager.Dispose();
                }

                if (ImageLayer.Instance != null
                && ImageLayer.BitmapCache != null)
                {
                    ImageLayer.BitmapCache._memoryManager.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Error("Error shutting down image/bitmap cache resources :{0}", e);
            }

            // Walks a copy of the table because VirtualFree in this class removes entries from
            // MemoryManager._Allocations, and changing a Dictionary while enumerating it throws.
            // Null pointers and non-positive sizes are skipped.
            var allocations = new Dictionary<IntPtr, int>(MemoryManager._Allocations);
            foreach (KeyValuePair<IntPtr, int> allocation in allocations)
            {
                IntPtr ptr = allocation.Key;
                int ptrsize = allocation.Value;
                try
                {
                    if (ptr != IntPtr.Zero && ptrsize > 0)
                    {
                        MemoryManager.DeAllocateMemBlock(ptr, ptrsize);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("source(pointer:{0} size:{1}) exception:{2}", ptr, ptrsize, e);
                }
            }
            #endregion

            #region Radio Modem
            // If the application closes while a lorriRo740 wifi reset is under way, wifi is
            // enabled again before exit.
            if (Constants.IsLorriRo740 && AdsbDevice.IsWifiResetInProgress)
            {
                Log.Warn("Recovering from lorriRo740 wifi module reset on close");
                AdsbDevice.EnableWifi();
            }
            #endregion

            #region Prepare for Watchdog Thread Termination
            // The watch list is copied before any thread is aborted; the watchdog's own thread is
            // ended first, then each watched thread by entry name.
            WatchDog.Entry[] threadCopy = WatchDog.WatchList.ToArray();
            TerminateTimer("WatchDogEntryThreadTimer", WatchDog._watchdogThread);
            foreach (WatchDog.Entry t in threadCopy)
            {
                TerminateTimer(t.Name, t.Thread);
            }
            #endregion

            #region Destroy the Platform Instance (Critical Actions)
            if (AppState.MainForm != null)
            {
                AppState.MainForm.Close();
            }
            #endregion

            // The relaunch comes only after the main form is closed and logging shut down, and
            // only if the file name is non-empty and the file exists.
            Log.OnShutdown();

            //start the exe we were launched from.
            if (!string.IsNullOrEmpty(spawnProcessFilename) && File.Exists(spawnProcessFilename))
            {
                Process.Start(spawnProcessFilename, spawnProcessCommandLineArgs);
            }
        }
        catch (Exception e)
        {
            Log.Error("Exception while exiting the application:{0}", e);
        }
        finally
        {
            // Runs even after a failure: a 120 ms pause, then Application.Exit ends the message
            // loops.
            System.Threading.Thread.Sleep(120);
            System.Windows.Forms.Application.Exit();           
        }
    }


    /// <summary>
    /// Aborts the given thread unless it is the calling thread, which would abort the shutdown
    /// itself; failures are logged and ignored so the remaining threads are still processed.
    /// </summary>
    private void TerminateTimer(string name, System.Threading.Thread thread)
    {
        try
        {
            if (thread != System.Threading.Thread.CurrentThread)
            {
                thread.Abort();
            }
        }
        catch (Exception e)
        {
            Log.Warn("error aborting {0} Thread{1}:Exception:{2} ", name, thread, e);
        }
    }

    #endregion 
}
#endregion

}
