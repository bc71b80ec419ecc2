/*
 * Routes this platform's sound, memory, cursor, UI-thread, mouse, timer and shutdown calls to
 * WinForms, WPF and Win32 equivalents; several members are empty or return fixed values.
 * Allocations above 51200 bytes get their own MemoryBlock, keyed by address in largeBlocks;
 * smaller ones share 102400-byte blocks, which move from sharedBlocks to fullSharedBlocks once
 * they fall below 51200 free bytes. Restart and exit both go through ShutdownApplication, which
 * stops rendering, timers, file resources, native memory and threads, then shuts down the WPF
 * application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.Media;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using static lorriRo.MapLayers.TileLayer2;
namespace lorriRo.Platforms
{
	public partial class Platform_iPad : Platform
	{
		[DllImport("winmm.dll", EntryPoint = "waveOutSetVolume")]
		public static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

		public override float UserVolume
		{
			get
			{
				return this.userVolume;
			}
			set
			{
				this.userVolume = value;
				// The 1.7 power curve makes low settings quieter. For example, 0.5 gives about
				// 0.308 × 65535 ≈ 20173, while 1.0 gives 65535.
				float level = (float)Math.Pow((double)this.userVolume, 1.7) * 65535f;
				// waveOutSetVolume takes the left channel in the low word and the right channel in
				// the high word, so the same level goes to both channels.
				uint dwVolume = (uint)((int)level & 65535 | (int)level << 16);
				Platform_iPad.waveOutSetVolume(IntPtr.Zero, dwVolume);
			}
		}

		public override float Volume
		{
			get
			{
				return this.userVolume;
			}
		}

		public override void Beep()
		{
		}

		public override void PlayClick()
		{
			if (AppState.AppSettings.ButtonClicksDisabled)
			{
				return;
			}
			if (this.clickSound == null)
			{
				this.clickSound = new Sound(Platform.AppFolder + "Button.wav", 100);
			}
			this.clickSound.Play();
		}

		public override void PlaySound(string filename)
		{
		}

		public override void GetSoftwareUpdate()
		{
		}

		public override bool ValidateMemoryPointer(IntPtr ptr)
		{
			return _ValidateBlockPointer(ptr);
		}

		public override IntPtr VirtualAlloc(IntPtr lpAddress, int dwSize, int flAllocationType, int flProtect)
		{
			IntPtr result = IntPtr.Zero;
			// A caller that passes a positive address gets that same address back, and nothing is
			// allocated.
			if (lpAddress.ToInt64() > 0L)
			{
				return lpAddress;
			}
			// Requests above MinSharedBlockSize get a dedicated block. It is recorded so that
			// VirtualFree can find and release it by its address.
			if (dwSize > 51200)
			{
				Platform_iPad.MemoryBlock memBlock = new Platform_iPad.MemoryBlock(dwSize);
				result = memBlock.GetAddress(dwSize);
				this.largeBlocks.Add(result, memBlock);
			}
			else
			{
				result = this.GetSharedMemAddress(dwSize);
			}
			return result;
		}

		private IntPtr GetSharedMemAddress(int dwSize)
		{
			IntPtr result = IntPtr.Zero;
			Platform_iPad.MemoryBlock memBlock = null;
			// Picks the first shared block whose FreeBytes covers the request. Removing that block
			// from sharedBlocks is safe only because the break ends the enumeration right after.
			foreach (Platform_iPad.MemoryBlock candidate in this.sharedBlocks)
			{
				if (candidate.FreeBytes < dwSize)
				{
					continue;
				}
				memBlock = candidate;
				result = candidate.GetAddress(dwSize);
				// Checks FreeBytes as it stands after GetAddress. A block with 60000 bytes free
				// that serves 40000 drops below 51200 and is retired to fullSharedBlocks.
				if (candidate.FreeBytes < 51200)
				{
					this.sharedBlocks.Remove(candidate);
					this.fullSharedBlocks.Add(candidate);
				}
				break;
			}
			if (memBlock == null)
			{
				// No shared block had room, so a new committed 102400-byte block is created. That
				// always fits, because requests here are at most 51200 bytes.
				memBlock = new Platform_iPad.MemoryBlock();
				result = memBlock.GetAddress(dwSize);
				this.sharedBlocks.Add(memBlock);
			}
			return result;
		}

		public override bool VirtualFree(IntPtr lpAddress, int dwSize, int dwFreeType)
		{
			Platform_iPad.MemoryBlock memBlock;
			// Only dedicated large blocks are released. Addresses inside shared blocks are
			// ignored, and the result is true in every case.
			if (this.largeBlocks.TryGetValue(lpAddress, out memBlock))
			{
				memBlock.Data = null;
				this.largeBlocks.Remove(lpAddress);
			}
			return true;
		}

		public override void MemoryCopy(IntPtr lpvDest, IntPtr lpvSrc, uint cbSize)
		{
			Platform_iPad.NativeMemory.CopyMemory(lpvDest, lpvSrc, cbSize);
		}

		public override bool SetTimeZoneInformation(ref Platform.TIME_ZONE_INFORMATION lpTimeZoneInformation)
		{
			return true;
		}

		public override uint GetTimeZoneInformation(out Platform.TIME_ZONE_INFORMATION lpTimeZoneInformation)
		{
			lpTimeZoneInformation = default(Platform.TIME_ZONE_INFORMATION);
			return 0U;
		}

		/// <summary>
		/// Shows the wait cursor while the action runs. Exceptions are logged and not rethrown, and
		/// the cursor is restored in finally, even after a failure.
		/// </summary>
		public override void ExecuteLongAction(string reason, Action action)
		{
			try
			{
				Platform.Instance.SetWaitCursor(true);
				action();
			}
			catch (Exception)
			{
				Log.Error("Exception executing long action!", new object[]
				{
					reason,
					action
				});
			}
			finally
			{
				Platform.Instance.SetWaitCursor(false);
			}
		}

		public override void SetWaitCursor(bool isWaiting)
		{
			if (isWaiting)
			{
				Cursor.Current = Cursors.WaitCursor;
				return;
			}
			Cursor.Current = Cursors.Default;
		}

		public override object Invoke(string reason, Delegate method, bool isInvokeRequired)
		{
			if (isInvokeRequired)
			{
				return MainWindow2.Instance.Invoke(reason, method);
			}
			// When no marshalling is needed, only a parameterless Action can run inline; any other
			// delegate type is logged. The result is null on this path.
			Action action = method as Action;
			if (action == null)
			{
				Log.Error("Scvmw_UiInvoke", new object[]
				{
					method
				});
			}
			else
			{
				action();
			}
			return null;
		}

		public override void DoEvents(string reason)
		{
			System.Windows.Forms.Application.DoEvents();
		}

		public override Point AbsMousePosition
		{
			get
			{
				Point lastMousePosition = iMouseEventArgs.LastMousePosition;
				// Converts the window-relative mouse position to screen coordinates by adding the
				// window offset held in AppLocation.
				lastMousePosition.X += Platform_iPad.AppLocation.X;
				lastMousePosition.Y += Platform_iPad.AppLocation.Y;
				return lastMousePosition;
			}
		}

		public override Point MousePosition
		{
			get
			{
				return iMouseEventArgs.LastMousePosition;
			}
		}

		public override void RestartApplication()
		{
			Process.Start(System.Windows.Application.ResourceAssembly.Location);
			this.ShutdownApplication();
		}

		public override void ExitApplication(string spawnProcessFilename, string spawnProcessCommandLineArgs)
		{
			this.ShutdownApplication();
		}

		private void ShutdownApplication()
		{
			System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
			try
			{
				if (AppState.MapEventRouter != null)
				{
					// A second call returns here. The finally block still runs, so it again sleeps
					// and calls Shutdown.
					if (AppState.MapEventRouter.IsShuttingDown)
					{
						return;
					}
					AppState.MapEventRouter.IsShuttingDown = true;
				}
				Thread.Sleep(1500);
				if (AviationMap.Instance != null)
				{
					AviationMap.Instance.StopRendering("onShutdown", "Begin");
					AviationMap.Instance.AbortInProgressRender("Closing");
				}
				if (AppServices.AppSettings != null)
				{
					AppServices.AppSettings.DisableAllTimers();
					AppServices.AppSettings.DisableNL13Timers(true);
				}
				MainWindow2.lastUpdateTime = new DateTime?(Time.Now);
				Log.Info("Scvmw_OnShutdown", new object[0]);
				Platform.DisplayOrientation.SetOrientation(DisplayOrientationMode.Landscape);
				Log.Flush();
				if (AppState.Gps != null)
				{
					AppState.Gps.OnApplicationShutdown();
				}
				FileResource value = null;
				// Both wait loops share one counter, so together they wait at most 42 × 100 ms,
				// about 4.2 seconds, before moving on.
				int waitCount = 0;
				if (EFIS.Instance.IsContextShowing)
				{
					while (EFIS.Instance.IsContextActive && waitCount < 42)
					{
						waitCount++;
						Thread.Sleep(100);
					}
				}
				while (AppCore.IsBusy && waitCount < 42)
				{
					waitCount++;
					Thread.Sleep(100);
				}
				// Each resource is disabled in its own try, so one failure doesn't stop the
				// others. value keeps the failing resource for the warning.
				foreach (KeyValuePair<string, FileResource> current in FileResource.RegisteredFileResources)
				{
					try
					{
						value = current.Value;
						value.DisableUsage();
					}
					catch (Exception ex)
					{
						Log.Warn("Scvmw_FileResourceDisableUsageException", new object[]
						{
							value,
							ex
						});
					}
				}
				try
				{
					if (BitmapCache._memoryManager != null)
					{
						BitmapCache._memoryManager.Dispose();
					}
					if (ImageLayer.Instance != null && ImageLayer.BitmapCache != null)
					{
						ImageLayer.BitmapCache._memoryManager.Dispose();
					}
				}
				catch (Exception ex)
				{
					Log.Error("Scvmw_BitmapCacheExceptionOnDispose", new object[]
					{
						ex
					});
				}
				// Iterates a copy, so changes to the live allocation table during deallocation
				// cannot disturb the loop. Zero addresses and non-positive sizes are skipped.
				Dictionary<IntPtr, int> dictionary = new Dictionary<IntPtr, int>(Platform.MemoryManager._Allocations);
				foreach (KeyValuePair<IntPtr, int> allocation in dictionary)
				{
					IntPtr key = allocation.Key;
					int size = allocation.Value;
					try
					{
						if (key != IntPtr.Zero && size > 0)
						{
							Platform.MemoryManager.DeAllocateMemBlock(key, size);
						}
					}
					catch (Exception ex)
					{
						Log.Warn("Exception Deallocating MemBlock (out of scope?)", new object[]
						{
							key,
							size,
							ex
						});
					}
				}
				// The watch list is copied to an array before the threads are aborted. The
				// watchdog thread itself is stopped first.
				WatchDog.Entry[] array = WatchDog.WatchList.ToArray();
				this.AbortThread("watchdog thread", WatchDog._watchdogThread);
				for (int i = 0; i < array.Length; i++)
				{
					WatchDog.Entry entry = array[i];
					this.AbortThread(entry.Name, entry.Thread);
				}
				foreach (KeyValuePair<Thread, Action> otherThread in ThreadHandler.OtherThreads)
				{
					try
					{
						// Each thread's registered action runs before the thread is aborted.
						// Failures in the action are swallowed, so the abort still happens.
						otherThread.Value();
					}
					catch
					{
					}
					this.AbortThread(otherThread.Key.Name, otherThread.Key);
				}
				if (AppState.MainForm != null)
				{
					AppState.MainForm.Close();
				}
				Log.OnShutdown();
			}
			catch (Exception ex)
			{
				Log.Error("Scvmw_ExceptionOnShutdown", new object[]
				{
					ex
				});
			}
			finally
			{
				// Runs even after an exception or the re-entry return, so the WPF application is
				// always asked to shut down.
				Thread.Sleep(120);
				System.Windows.Application.Current.Shutdown();
			}
		}

		private void AbortThread(string name, Thread thread)
		{
			try
			{
				// Never aborts the calling thread. A null thread or an abort failure ends up in
				// the warning log instead of propagating.
				if (thread != Thread.CurrentThread && thread.IsAlive)
				{
					thread.Abort();
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Exception aborting Thread, name: {0}", new object[]
				{
					name,
					ex
				});
			}
		}

		public override ITimer CreateMasterTimer()
		{
			Platform_iPad.WinTimer winTimer = new Platform_iPad.WinTimer();
			((ITimer)winTimer).Tick += this.OnMasterTimerTick;
			return winTimer;
		}

		private void OnMasterTimerTick(object sender, EventArgs e)
		{
			RaiseTick();
		}

		/// <summary>
		/// Size of each shared block created by the parameterless MemoryBlock constructor.
		/// </summary>
		public const int MinBlockSize = 102400;

		/// <summary>
		/// Threshold for both dedicated allocation and retiring a shared block.
		/// </summary>
		public const int MinSharedBlockSize = 51200;

		private Sound clickSound;

		private float userVolume = 1f;

		/// <summary>
		/// Dedicated blocks keyed by the address returned to the caller. VirtualFree looks them up
		/// here.
		/// </summary>
		private Dictionary<IntPtr, Platform_iPad.MemoryBlock> largeBlocks = new Dictionary<IntPtr, Platform_iPad.MemoryBlock>();

		private List<Platform_iPad.MemoryBlock> sharedBlocks = new List<Platform_iPad.MemoryBlock>();

		/// <summary>
		/// Shared blocks with less than 51200 bytes free. They are kept here but no longer
		/// searched.
		/// </summary>
		private List<Platform_iPad.MemoryBlock> fullSharedBlocks = new List<Platform_iPad.MemoryBlock>();

		/// <summary>
		/// Screen offset of the application window, used by AbsMousePosition.
		/// </summary>
		public static Point AppLocation;

		private partial class MemoryBlock
		{
			public bool IsCommitted
			{
				get
				{
					return this.isCommitted;
				}
				private set
				{
					this.isCommitted = value;
				}
			}

			public int FreeBytes
			{
				get
				{
					return this.Data.Length - this.UsedBytes;
				}
			}

			/// <summary>
			/// Only shared blocks come from this constructor and are marked committed; dedicated
			/// blocks stay uncommitted.
			/// </summary>
			public MemoryBlock() : this(102400)
			{
				this.IsCommitted = true;
			}

			public MemoryBlock(int size)
			{
				this.Data = new byte[size];
				// Adds whole kilobytes, truncated: 102400 adds 100, and 51201 adds 50.
				Platform_iPad.MemoryBlock.TotalAllocatedKb += size >> 10;
				this.UsedBytes = 0;
			}

			public override string ToString()
			{
				if (!this.IsCommitted)
				{
					// For example, with a 102400-byte block and 51200 bytes free, this gives 100 -
					// 50 = 50 percent used.
					int percentUsed = 100 - this.FreeBytes * 100 / this.Data.Length;
					return string.Concat(new object[]
					{
						"MemBlock(In Use) ",
						percentUsed,
						" percent used, ",
						this.UsedBytes,
						" total bytes used in this block"
					});
				}
				return "MemBlock(Available) " + this.Data.Length + " bytes";
			}

			public static int TotalAllocatedKb;

			private bool isCommitted;

			public byte[] Data;

			public int UsedBytes;
		}

		public class WinTimer : System.Windows.Forms.Timer, ITimer
		{
			public WinTimer()
			{
			}

			/// <summary>
			/// The explicit interface members map ITimer onto the base WinForms Timer's own Tick
			/// event and Interval.
			/// </summary>
			event EventHandler ITimer.Tick
			{
				add
				{
					base.Tick += value;
				}
				remove
				{
					base.Tick -= value;
				}
			}

			int ITimer.Interval
			{
				get
				{
					return base.Interval;
				}
				set
				{
					base.Interval = value;
				}
			}
		}

		private static class NativeMemory
		{
			[DllImport("Kernel32.dll", EntryPoint = "CopyMemory")]
			public static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);
		}
	}
}
