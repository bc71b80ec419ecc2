/*
 * Gives the rest of the program one Platform object, held in Instance. Its subclasses supply the
 * sound, input, process, memory and time zone calls, while the base class runs the per-tick work
 * itself. A subclass calls RaiseTick, and each call runs the Tick handlers, then any delayed
 * actions that have come due, then the ExecuteOnNextTick actions gathered before the tick. The
 * queue lists and the delayed-action lists are the state these methods share. The nested classes
 * add window-procedure hooking for WinForms controls, virtual-memory blocks and permanent
 * allocation, launching a child program that answers through a key~value response file, and
 * display orientation queries through user32 imports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using OpenTK.Graphics;
using lorriRo.Data;
using lorriRo.Forms;
using Debug = System.Diagnostics.Debug;
using Environment = System.Environment;
using Path = System.IO.Path;
using Point = System.Drawing.Point;

namespace lorriRo
{
	public abstract partial class Platform
	{
		/// <summary>
		/// Static helpers here call through this instance, among them LaunchApp,
		/// DeAllocateMemBlock, VirtualAllocAndLockWrap and the MemoryManager constructor, so it has
		/// to be set before any of them runs.
		/// </summary>
		public static Platform Instance;

		/// <summary>
		/// Handlers are stored in tickHandlers without a lock. Each accessor reads the current
		/// delegate and builds the combined or reduced one. It publishes that with CompareExchange
		/// only if no other thread replaced the field in the meantime, and otherwise retries with
		/// the newer value.
		/// </summary>
		public event Action Tick
		{
			add
			{
				Action action;
				Action observed = this.tickHandlers;
				do
				{
					action = observed;
					Action combined = (Action)Delegate.Combine(action, value);
					observed = Interlocked.CompareExchange<Action>(ref this.tickHandlers, combined, action);
				}
				while (observed != action);
			}
			remove
			{
				Action action;
				Action observed = this.tickHandlers;
				do
				{
					action = observed;
					Action remaining = (Action)Delegate.Remove(action, value);
					observed = Interlocked.CompareExchange<Action>(ref this.tickHandlers, remaining, action);
				}
				while (observed != action);
			}
		}

		
		/// <summary>
		/// Starts with one empty queue, at Index 0, as currentQueue; more queues are made only by
		/// GetFreeQueue when all existing ones are pending.
		/// </summary>
		public Platform()
		{
			this.tickQueues = new List<Platform.TickQueue>(5);
			this.currentQueue = new Platform.TickQueue();
			this.tickQueues.Add(this.currentQueue);
		}

		/// <summary>
		/// Same as the two-argument overload with the reason [Unknown], which is what
		/// TickAction.ToString then shows in the error log if the action throws.
		/// </summary>
		public void ExecuteOnNextTick(Action method)
		{
			this.ExecuteOnNextTick("[Unknown]", method);
		}

		/// <summary>
		/// Actions queued here run once, in the order they were added, at the end of a later
		/// RaiseTick, after the Tick handlers and the delayed actions. The enqueue is handed to
		/// Lock.Execute with syncRoot, the same object RaiseTick passes when it takes the queue.
		/// NextTickContext carries the arguments into that callback.
		/// </summary>
		public void ExecuteOnNextTick(string reason, Action method)
		{
			Platform.NextTickContext context = new Platform.NextTickContext();
			context.Owner = this;
			context.Reason = reason;
			context.Method = method;
			Lock.Execute(this.syncRoot, "ExecuteOnNextTick", new Action(context.EnqueueTickAction));
		}

		/// <summary>
		/// Returns the first queue in list order whose IsPending is false, or appends a new one
		/// whose Index is its position. Example: with queues 0 and 1 both pending, a queue with
		/// Index 2 is created. Queues are never removed from tickQueues.
		/// </summary>
		private Platform.TickQueue GetFreeQueue()
		{
			Platform.TickQueue queue = null;
			foreach (Platform.TickQueue candidate in this.tickQueues)
			{
				// The queue == null test keeps the first free match rather than the last.
				if (!candidate.IsPending && queue == null)
				{
					queue = candidate;
				}
			}

			if (queue == null)
			{
				queue = new Platform.TickQueue();
				queue.Index = this.tickQueues.Count;
				this.tickQueues.Add(queue);
			}

			return queue;
		}

		/// <summary>
		/// Runs one tick in three guarded phases: the Tick handlers, then ProcessDelayedActions,
		/// then the queue of ExecuteOnNextTick actions taken at the start. Each phase has its own
		/// try, so an exception in one is logged and the later phases still run.
		/// </summary>
		protected void RaiseTick()
		{
			Platform.RaiseTickContext context = new Platform.RaiseTickContext();
			context.Owner = this;
			// isRaisingTick only turns away a call made while the Tick handlers run; it is cleared
			// in the finally before the delayed and queued actions run.
			if (this.isRaisingTick)
			{
				return;
			}

			context.Queue = null;
			try
			{
				this.isRaisingTick = true;
				// PrepareQueue marks the current queue pending and stores it in context.Queue.
				// From then on, ExecuteOnNextTick calls, including those made by the actions
				// below, go to another queue and run on a following tick, so the list being
				// drained here is not added to.
				Lock.Execute(this.syncRoot, "tick", new Action(context.PrepareQueue));
				if (this.tickHandlers != null)
				{
					this.tickHandlers();
				}
			}
			catch (Exception ex)
			{
				Log.Error("Exception while invoking tick callbacks.", new object[] { ex });
			}
			finally
			{
				this.isRaisingTick = false;
			}

			try
			{
				this.ProcessDelayedActions();
			}
			catch (Exception ex)
			{
				Log.Error("Exception while invoking Invoke callbacks.", new object[] { ex });
			}

			try
			{
				if (context.Queue.Count > 0)
				{
					// Count is read on every pass. Each action has its own try, so a failing
					// action is logged with its reason and the rest still run.
					for (int i = 0; i < context.Queue.Count; i++)
					{
						Platform.TickAction tickAction = context.Queue[i];
						try
						{
							tickAction.Method();
						}
						catch (Exception ex)
						{
							Log.Error("Exception while invoking {0}", new object[] { tickAction, ex });
						}
					}

					// Clearing the queue and then resetting IsPending hands it back to
					// GetFreeQueue for reuse.
					context.Queue.Clear();
				}

				context.Queue.IsPending = false;
			}
			catch (Exception ex)
			{
				Log.Error("Exception while invoking ExecuteOnNextTick callbacks.", new object[] { ex });
			}
		}

		/// <summary>
		/// Does its work at most once per 40 ms of application time, so an action can fire up to
		/// about that long after its DueTime, on top of waiting for a tick. Example: a check at
		/// 1000 ms sets nextDelayedCheck to 1040 ms, and every tick before that returns at once.
		/// </summary>
		private void ProcessDelayedActions()
		{
			if (Time.ApplicationTime < this.nextDelayedCheck)
			{
				return;
			}

			this.nextDelayedCheck = Time.ApplicationTime + Time.FromMilliseconds(40L);
			// Only the pending list is shared with other threads. Its contents move into
			// delayedActions under its monitor, and delayedActions is then walked without a lock.
			List<Platform.DelayedAction> list = this.pendingDelayedActions;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(list, ref lockTaken);
				this.delayedActions.AddRange(this.pendingDelayedActions);
				this.pendingDelayedActions.Clear();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(list);
				}
			}

			// Walking backwards lets RemoveAt drop an entry without shifting the ones not yet
			// visited, and the bounds check covers the list having shrunk during a callback. Each
			// due action is removed before it is called, so it runs at most once even if it
			// throws.
			for (int i = this.delayedActions.Count - 1; i >= 0; i--)
			{
				if (i < this.delayedActions.Count)
				{
					Platform.DelayedAction delayedAction = this.delayedActions[i];
					if (Time.ApplicationTime >= delayedAction.DueTime)
					{
						this.delayedActions.RemoveAt(i);
						try
						{
							delayedAction.Callback();
						}
						catch (Exception ex)
						{
							Log.Error("Exception while invoking {0}", new object[] { delayedAction, ex });
						}
					}
				}
			}
		}

		
		/// <summary>
		/// May be called from any thread: the action goes into pendingDelayedActions under that
		/// list's monitor, and the next ProcessDelayedActions moves it into the working list. The
		/// due time is fixed here as ApplicationTime plus delay. A null action is logged and
		/// dropped.
		/// </summary>
		public void ExecuteDelayedAction(Time delay, Action action)
		{
			if (action == null)
			{
				Log.Error("Invalid param to ExecuteDelayedAction: {0}", new object[] { delay });
				return;
			}

			Platform.DelayedAction delayedAction = new Platform.DelayedAction(delay, action);
			List<Platform.DelayedAction> list = this.pendingDelayedActions;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(list, ref lockTaken);
				this.pendingDelayedActions.Add(delayedAction);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(list);
				}
			}
		}

		public bool InstallSilent(string cabFilePath)
		{
			return true;
		}

		public string[] GetInstalledApps()
		{
			return new string[0];
		}

		public abstract float UserVolume { get; set; }
		public abstract float Volume { get; }
		public abstract void PlaySound(string soundName);
		public abstract void PlayClick();
		public abstract void GetSoftwareUpdate();
		public abstract void Beep();
		public abstract object Invoke(string reason, Delegate method, bool isInvokeRequired);
		public abstract void DoEvents(string reason);
		public abstract Point AbsMousePosition { get; }
		public abstract Point MousePosition { get; }
		public abstract void RunExternalProcess(string spanProcessFilename, string spawnProcessCommandLineArgs);
		public abstract void RestartApplication();
		public abstract void ExitApplication(string spawnProcessFilename, string spawnProcessCommandLineArgs);
		public abstract bool ValidateMemoryPointer(IntPtr ptr);
		public abstract IntPtr VirtualAlloc(IntPtr lpAddress, int dwSize, int flAllocationType, int flProtect);
		public abstract bool VirtualFree(IntPtr lpAddress, int dwSize, int dwFreeType);
		public abstract void MemoryCopy(IntPtr lpvDest, IntPtr lpvSrc, uint cbSize);

		
		public abstract bool SetTimeZoneInformation([In] ref Platform.TIME_ZONE_INFORMATION lpTimeZoneInformation);
		public abstract uint GetTimeZoneInformation(out Platform.TIME_ZONE_INFORMATION lpTimeZoneInformation);

		public abstract void SetWaitCursor(bool isWaiting);
		public abstract void ExecuteLongAction(string reason, Action action);
		public abstract ITimer CreateMasterTimer();
		
		/// <summary>
		/// Replaces a control's window procedure with the shared WindowProc so that callbacks can
		/// see or consume chosen messages. hookedByHandle holds windows whose procedure is swapped
		/// now, keyed by handle. pendingByControl holds controls without a live hook, and
		/// HandleCreated moves them across.
		/// </summary>
		public class WndProcHooker
		{
			
			/// <summary>
			/// ctlObj must implement IIsWinControl; anything else is logged and ignored. An
			/// existing HookedWindow for the control is reused, so a second message only adds a
			/// callback, and the handle and dispose events are subscribed only when a new
			/// HookedWindow is made. Each message has one callback, so hooking the same msg again
			/// replaces the earlier one.
			/// </summary>
			public static void HookWndProc(object ctlObj, Platform.WndProcHooker.WndProcCallback callback, uint msg)
			{
				Platform.WndProcHooker.IIsWinControl isWinControl = ctlObj as Platform.WndProcHooker.IIsWinControl;
				if (isWinControl == null)
				{
					Log.Error("Cannot hook WndProc of ctl: {0}", new object[] { ctlObj });
					return;
				}

				Control control = isWinControl.AsWinControl();
				Platform.WndProcHooker.HookedWindow hookedWindow = null;
				if (Platform.WndProcHooker.pendingByControl.ContainsKey(control))
				{
					hookedWindow = Platform.WndProcHooker.pendingByControl[control];
				}
				else if (Platform.WndProcHooker.hookedByHandle.ContainsKey(control.Handle))
				{
					hookedWindow = Platform.WndProcHooker.hookedByHandle[control.Handle];
				}

				if (hookedWindow == null)
				{
					hookedWindow = new Platform.WndProcHooker.HookedWindow(control, new Platform.Win32.WndProc(Platform.WndProcHooker.WindowProc));
					control.HandleCreated += new EventHandler(Platform.WndProcHooker.OnHandleCreated);
					control.HandleDestroyed += new EventHandler(Platform.WndProcHooker.OnHandleDestroyed);
					control.Disposed += new EventHandler(Platform.WndProcHooker.OnControlDisposed);
					// Swapping the procedure needs a handle; without one, the entry waits in
					// pendingByControl until OnHandleCreated hooks it.
					if (control.Handle != IntPtr.Zero)
					{
						hookedWindow.Hook();
					}
				}

				if (control.Handle != IntPtr.Zero)
				{
					Platform.WndProcHooker.hookedByHandle[control.Handle] = hookedWindow;
				}
				else
				{
					Platform.WndProcHooker.pendingByControl[control] = hookedWindow;
				}

				hookedWindow.Callbacks[msg] = callback;
			}
			
			/// <summary>
			/// Drops a control that has no live hook, so pendingByControl does not keep disposed
			/// controls.
			/// </summary>
			private static void OnControlDisposed(object sender, EventArgs e)
			{
				Control control = sender as Control;
				if (Platform.WndProcHooker.pendingByControl.ContainsKey(control))
				{
					Platform.WndProcHooker.pendingByControl.Remove(control);
				}
			}
			
			/// <summary>
			/// Calls UnhookWndProc with disposing false, which restores the original procedure and
			/// moves the entry back to pendingByControl. The callbacks are therefore kept and
			/// hooked again if the control gets a new handle.
			/// </summary>
			private static void OnHandleDestroyed(object sender, EventArgs e)
			{
				Control control = sender as Control;
				if (Platform.WndProcHooker.hookedByHandle.ContainsKey(control.Handle))
				{
					Platform.WndProcHooker.UnhookWndProc(control, false);
				}
			}
			
			/// <summary>
			/// Hooks an entry that was waiting for a handle and files it under the new handle,
			/// which is the key WindowProc looks up.
			/// </summary>
			private static void OnHandleCreated(object sender, EventArgs e)
			{
				Control control = sender as Control;
				if (Platform.WndProcHooker.pendingByControl.ContainsKey(control))
				{
					Platform.WndProcHooker.HookedWindow hookedWindow = Platform.WndProcHooker.pendingByControl[control];
					Platform.WndProcHooker.pendingByControl.Remove(control);
					Platform.WndProcHooker.hookedByHandle[control.Handle] = hookedWindow;
					hookedWindow.Hook();
				}
			}

			
			/// <summary>
			/// The single procedure installed for every hooked window. A message goes to the
			/// callback registered for it, and if the callback sets handled, its result is returned
			/// as is. Otherwise, or with no callback, the message goes on to the procedure saved by
			/// Hook. A handle not in hookedByHandle falls back to DefWindowProc.
			/// </summary>
			private static int WindowProc(IntPtr hwnd, uint msg, uint wParam, int lParam)
			{
				if (!Platform.WndProcHooker.hookedByHandle.ContainsKey(hwnd))
				{
					return Platform.Win32.DefWindowProc(hwnd, msg, wParam, lParam);
				}

				Platform.WndProcHooker.HookedWindow hookedWindow = Platform.WndProcHooker.hookedByHandle[hwnd];
				if (hookedWindow.Callbacks.ContainsKey(msg))
				{
					Platform.WndProcHooker.WndProcCallback callback = hookedWindow.Callbacks[msg];
					bool handled = false;
					int result = callback(hwnd, msg, wParam, lParam, ref handled);
					if (handled)
					{
						return result;
					}
				}

				return hookedWindow.CallOriginal(hwnd, msg, wParam, lParam);
			}
			
			/// <summary>
			/// Removes only the callback for msg, so the procedure stays swapped and other messages
			/// keep their callbacks. Throws ArgumentException when the control has no hook entry or
			/// no callback for msg.
			/// </summary>
			public static void UnhookWndProc(Control ctl, uint msg)
			{
				Platform.WndProcHooker.HookedWindow hookedWindow = null;
				if (Platform.WndProcHooker.pendingByControl.ContainsKey(ctl))
				{
					hookedWindow = Platform.WndProcHooker.pendingByControl[ctl];
				}
				else if (Platform.WndProcHooker.hookedByHandle.ContainsKey(ctl.Handle))
				{
					hookedWindow = Platform.WndProcHooker.hookedByHandle[ctl.Handle];
				}

				if (hookedWindow == null)
				{
					throw new ArgumentException(Strings.CantFindHookedWndProc);
				}

				if (hookedWindow.Callbacks.ContainsKey(msg))
				{
					hookedWindow.Callbacks.Remove(msg);
				}
				else
				{
					throw new ArgumentException(string.Format(Strings.CantFindMsgCallback, msg));
				}
			}
			
			/// <summary>
			/// Undoes the hook for the whole control. With disposing true, the entry leaves both
			/// maps. With false, the original procedure is restored and the entry returns to
			/// pendingByControl with its callbacks, ready for a later handle. Throws
			/// ArgumentException when the control has no entry.
			/// </summary>
			public static void UnhookWndProc(Control ctl, bool disposing)
			{
				Platform.WndProcHooker.HookedWindow hookedWindow = null;
				if (Platform.WndProcHooker.pendingByControl.ContainsKey(ctl))
				{
					hookedWindow = Platform.WndProcHooker.pendingByControl[ctl];
				}
				else if (Platform.WndProcHooker.hookedByHandle.ContainsKey(ctl.Handle))
				{
					hookedWindow = Platform.WndProcHooker.hookedByHandle[ctl.Handle];
				}

				if (hookedWindow == null)
				{
					throw new ArgumentException(Strings.CantFindHookedWndProc);
				}

				// The single & evaluates both sides; the pending entry is removed only when
				// disposing is true.
				if (Platform.WndProcHooker.pendingByControl.ContainsKey(ctl) & disposing)
				{
					Platform.WndProcHooker.pendingByControl.Remove(ctl);
				}

				if (Platform.WndProcHooker.hookedByHandle.ContainsKey(ctl.Handle))
				{
					hookedWindow.Unhook();
					Platform.WndProcHooker.hookedByHandle.Remove(ctl.Handle);
					if (disposing)
					{
						return;
					}

					Platform.WndProcHooker.pendingByControl[ctl] = hookedWindow;
				}
			}
			private static Dictionary<IntPtr, Platform.WndProcHooker.HookedWindow> hookedByHandle = new Dictionary<IntPtr, Platform.WndProcHooker.HookedWindow>();
			private static Dictionary<Control, Platform.WndProcHooker.HookedWindow> pendingByControl = new Dictionary<Control, Platform.WndProcHooker.HookedWindow>();
			/// <summary>
			/// One control's hook state: its callbacks by message, the procedure it replaced, and
			/// the delegate that native code calls.
			/// </summary>
			internal class HookedWindow
			{
				public HookedWindow(Control control, Platform.Win32.WndProc wndProc)
				{
					this.control = control;
					this.Callbacks = new Dictionary<uint, Platform.WndProcHooker.WndProcCallback>();
					this.wndProc = wndProc;
				}

				
				/// <summary>
				/// Swaps the window procedure through SetWindowLong with GWL_WNDPROC (-4) and keeps
				/// the previous one in originalWndProc for CallOriginal and Unhook. Throws when the
				/// control has no handle.
				/// </summary>
				public void Hook()
				{
					IntPtr handle = this.control.Handle;
					if (handle == IntPtr.Zero)
					{
						throw new InvalidOperationException(Strings.ControlHandleIsZero);
					}

					this.originalWndProc = Platform.Win32.SetWindowLong(handle, -4, Marshal.GetFunctionPointerForDelegate<Platform.Win32.WndProc>(this.wndProc));
				}

				
				/// <summary>
				/// Puts originalWndProc back, so Hook must have run on this handle first.
				/// </summary>
				public void Unhook()
				{
					IntPtr handle = this.control.Handle;
					if (handle == IntPtr.Zero)
					{
						throw new InvalidOperationException(Strings.ControlHandleIsZero);
					}

					Platform.Win32.SetWindowLong(handle, -4, this.originalWndProc);
				}

				
				public int CallOriginal(IntPtr hwnd, uint msg, uint wParam, int lParam)
				{
					return Platform.Win32.CallWindowProc(this.originalWndProc, hwnd, msg, wParam, lParam);
				}

				public Dictionary<uint, Platform.WndProcHooker.WndProcCallback> Callbacks;
				
				private IntPtr originalWndProc;
				/// <summary>
				/// Held in a field so the delegate whose function pointer the window now calls
				/// stays reachable and is not garbage collected while hooked.
				/// </summary>
				private Platform.Win32.WndProc wndProc;
				private Control control;
			}

			/// <summary>
			/// Receives the raw message arguments; setting handled to true returns the result
			/// instead of passing the message to the original procedure.
			/// </summary>
			public delegate int WndProcCallback(IntPtr hwnd, uint msg, uint wParam, int lParam, ref bool handled);

			/// <summary>
			/// Lets HookWndProc reach the Control behind an object that wraps one.
			/// </summary>
			public interface IIsWinControl
			{
				Control AsWinControl();
			}
		}

		/// <summary>
		/// Sequential Unicode layout matching the native time zone structure; the two names are
		/// marshalled as inline buffers of 32 characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct TIME_ZONE_INFORMATION
		{
			
			public int bias;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			
			public string standardName;
			public Platform.SystemTime standardDate;
			
			public int standardBias;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string daylightName;
			public Platform.SystemTime daylightDate;
			public int daylightBias;
		}

		public class Memory
		{
			
			[DllImport("coredll", EntryPoint = "GlobalMemoryStatus")]
			private static extern void GlobalMemoryStatus(ref Platform.Memory.MemoryStatus memoryStatus);

			
			[DllImport("coredll", EntryPoint = "GetSystemMemoryDivision")]
			private static extern int GetSystemMemoryDivision(ref uint storePages, ref uint ramPages, ref uint pageSize);

			
			/// <summary>
			/// Runs GC.Collect at most once per second of application time; calls made within that
			/// second return without collecting.
			/// </summary>
			public static void CollectGarbage()
			{
				if (Time.ApplicationTime < Platform.Memory.nextCollectTime)
				{
					return;
				}

				GC.Collect();
				Platform.Memory.nextCollectTime = Time.ApplicationTime + Time.FromSeconds(1);
			}

			/// <summary>
			/// Reports 25,000,000 bytes when Constants.IsIOS is set and uint.MaxValue otherwise;
			/// nothing is measured.
			/// </summary>
			public static uint AvailableBytes()
			{
				if (Constants.IsIOS)
				{
					return 25000000U;
				}

				return uint.MaxValue;
			}
			
			public static int SectorHeaderBytes;
			
			private static Time nextCollectTime;
			internal struct MemoryStatus
				{
				public uint Length;
				public uint MemoryLoad;
				public uint TotalPhysical;
				public uint AvailablePhysical;
				public uint TotalPageFile;
				public uint AvailablePageFile;
				public uint TotalVirtual;
				public uint AvailableVirtual;
				}
		}

		/// <summary>
		/// Runs a child program and collects its answers, which the child writes through
		/// AddResponse and GenerateResponseFile as key~value lines.
		/// </summary>
		public class AppLauncher
		{
			
			public static Dictionary<string, string> LaunchApp(string appFilename, string arguments)
			{
				return Platform.AppLauncher.LaunchApp(appFilename, arguments, false);
			}
			
			/// <summary>
			/// The response file is the program path with Response.txt appended. It is deleted
			/// before the start, so an old file is not read, and deleted again after reading. The
			/// wait polls WaitForExit every second and calls DoEvents between polls. A failure to
			/// start or wait is logged, and the response file is still looked for.
			/// </summary>
			public static Dictionary<string, string> LaunchApp(string appFilename, string arguments, bool createNoWindow)
			{
				string responseFile = appFilename + "Response.txt";
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				Utilities.DeleteFile(responseFile);
				try
				{
					Process process = Process.Start(new ProcessStartInfo
					{
						FileName = appFilename,
						Arguments = arguments,
						UseShellExecute = false
					});
					bool exited = false;
					while (!exited)
					{
						exited = process.WaitForExit(1000);
						Platform.Instance.DoEvents("LaunchApp");
					}
				}
				catch (Exception ex)
				{
					Log.Exceptions.Log(Strings.ExceptionLaunchingApp, ex);
				}

				try
				{
					if (Utilities.Paths.FileExists(responseFile))
					{
						// Splitting on both \r and \n leaves empty entries between them, and a
						// line without ~ gives one part; the Length > 1 filter drops both. Only
						// the first two parts are kept, so a~b~c gives key a and value b.
						IEnumerable<object> enumerable = from a in Utilities.ReadTextFile(responseFile).Split("\r\n".ToCharArray())
							select a.Split(new char[] { '~' }) into a
							where a.Length > 1
							select a;
						foreach (object item in enumerable)
						{
							string[] parts = (string[])item;
							// A repeated key makes Add throw. The catch below logs it, the lines
							// after it are skipped, and the pairs added before it are still
							// returned.
							dictionary.Add(parts[0], parts[1]);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Exceptions.Log(Strings.ExceptionReadingResponseFile, ex);
				}

				Utilities.DeleteFile(responseFile);
				return dictionary;
			}
			
			/// <summary>
			/// Joins key and value with ~, the separator LaunchApp splits on, so a value containing
			/// ~ is cut at that point when read back. The list is created on first use.
			/// </summary>
			public static void AddResponse(string key, string value)
			{
				if (Platform.AppLauncher.responses == null)
				{
					Platform.AppLauncher.responses = new List<string>();
				}

				Platform.AppLauncher.responses.Add(key + "~" + value);
			}
			
			/// <summary>
			/// Writes one line per response in the order they were added; if AddResponse was never
			/// called, no file is written.
			/// </summary>
			public static void GenerateResponseFile(string filename)
			{
				if (Platform.AppLauncher.responses != null)
				{
					using (StreamWriter streamWriter = new StreamWriter(filename))
					{
						foreach (string response in Platform.AppLauncher.responses)
						{
							streamWriter.WriteLine(response);
						}
					}
				}
			}
			private static List<string> responses;
		}

		
		/// <summary>
		/// A queued ExecuteOnNextTick call; ToString shows Reason in the error log when Method
		/// throws.
		/// </summary>
		private struct TickAction
		{
			
			public string Reason;
			public Action Method;
			
			public override string ToString()
			{
				return "Tick callback Title = " + this.Reason + ".";
			}
		}

		/// <summary>
		/// Index is the queue's position in tickQueues. IsPending is true from the moment RaiseTick
		/// takes the queue until it has run and been cleared, and new actions only go to
		/// non-pending queues.
		/// </summary>
		private sealed class TickQueue : List<Platform.TickAction>
		{
			public int Index;
			public bool IsPending;

			public override string ToString()
			{
				return string.Format("[" + this.Index + "], callbacks: " + base.Count + "." + ((this.IsPending) ? "InProgress." : ""));
			}
		}

		/// <summary>
		/// DueTime is an absolute application time, fixed from the delay when the object is made.
		/// </summary>
		private sealed class DelayedAction
		{
			public Time DueTime;
			public Action Callback;

			public DelayedAction(Time delay, Action callback)
			{
				this.DueTime = Time.ApplicationTime + delay;
				this.Callback = callback;
			}

			public override string ToString()
			{
				return "[Time: " + this.DueTime + ", Method: " + this.Callback + "]";
			}
		}

		public class Backlight
		{
			
			/// <summary>
			/// The setter clamps through MathUtil.Clamp with bounds 20 and 100, so 150 stores 100
			/// and 5 stores 20; the value starts at 100.
			/// </summary>
			public static int CurrentBrightness
			{
				get
				{
					return Platform.Backlight.currentBrightness;
				}
				set
				{
					Platform.Backlight.currentBrightness = MathUtil.Clamp(value, 20, 100);
				}
			}

			
			/// <summary>
			/// Up and Down change AppServices.AppSettings.Backlight by 10 and do not touch
			/// currentBrightness here.
			/// </summary>
			public static void Up()
			{
				AppServices.AppSettings.Backlight += 10;
			}

			
			public static void Down()
			{
				AppServices.AppSettings.Backlight -= 10;
			}

			
			public static void TurnLCDOn()
			{
			}
			
			private static int currentBrightness = 100;
		}

		/// <summary>
		/// user32 imports used by the window hooker and the key sender.
		/// </summary>
		public sealed class Win32
		{
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
			
			public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false, EntryPoint = "mouse_event", CharSet = global::System.Runtime.InteropServices.CharSet.Auto, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
			public static extern void mouse_event(long dwFlags, long dx, long dy, long cButtons, long dwExtraInfo);
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
			
			public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
			
			public static extern int DefWindowProc(IntPtr hwnd, uint msg, uint wParam, int lParam);
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false, EntryPoint = "SetWindowLong")]
			public static extern IntPtr SetWindowLong(IntPtr hwnd, int nIndex, IntPtr dwNewLong);
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
			
			public static extern int CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hwnd, uint msg, uint wParam, int lParam);
			
			public const int GWL_WNDPROC = -4;

			public struct SystemTime
			{
				
				public short year;
				public short month;
				
				public short dayOfWeek;
				public short day;
				
				public short hour;
				public short minute;
				
				public short second;
				public short milliseconds;
			}

			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			public struct TIME_ZONE_INFORMATION
			{
				public int bias;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
				public string standardName;
				public Platform.Win32.SystemTime standardDate;
				public int standardBias;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
				
				public string daylightName;
				public Platform.Win32.SystemTime daylightDate;
				
				public int daylightBias;
				
			}

			/// <summary>
			/// Signature of the procedure installed by HookedWindow.Hook; WindowProc matches it.
			/// </summary>
			public delegate int WndProc(IntPtr hwnd, uint msg, uint wParam, int lParam);
		}

		public class SendKeys
		{
			
			/// <summary>
			/// Converts the key to a virtual-key byte and sends a press, then a release, where flag
			/// 2 is KEYEVENTF_KEYUP.
			/// </summary>
			public static void Send(iKeys key)
			{
				byte b = System.Convert.ToByte(key);
				lorriRo.Platform.Win32.keybd_event(b, 0, 0, 0);
				lorriRo.Platform.Win32.keybd_event(b, 0, 2, 0);
			}
			public const byte VK_NONAME = 252;

			public const byte VK_ESC = 27;

			public const byte VK_F4 = 115;

			public const byte VK_APP6 = 198;

			public const byte VK_F22 = 133;

			public const byte VK_F16 = 127;

			public const byte VK_OFF = 223;
		}

		public class SendMouse
		{
			
			/// <summary>
			/// Packs two 16-bit values into an LPARAM: wLow keeps its low 16 bits, and wHigh is
			/// taken as a signed short and shifted up. Example: wLow 100 and wHigh 200 give 200 *
			/// 65536 + 100 = 13107300, while wHigh -1 gives a negative value through sign
			/// extension.
			/// </summary>
			public static IntPtr MakeLParam(int wLow, int wHigh)
			{
				return (IntPtr)((long)(short)wHigh << 16 | (long)(wLow & 65535));
			}
			
			public static void DoMouseClick(IntPtr targetHWnd, int x, int y)
			{
			}
			
			private const int MOUSEEVENTF_LEFTDOWN = 2;
			
			private const int MOUSEEVENTF_LEFTUP = 4;
			
			private const int MOUSEEVENTF_RIGHTDOWN = 8;
			
			private const int MOUSEEVENTF_RIGHTUP = 16;
		}

		public struct SystemTime
		{
			
			public short year;
			
			public short month;
			
			public short dayOfWeek;
			
			public short day;
			
			public short hour;
			
			public short minute;
			
			public short second;
			public short milliseconds;
		}

		/// <summary>
		/// An instance reserves one region split into blockCount equal blocks of blockSize bytes,
		/// addressed by index, and frees it on Dispose or finalization. The static members form a
		/// separate allocator for memory that is never freed. Small requests there are carved from
		/// shared 2 MiB blocks, and large ones get their own region.
		/// </summary>
		public class MemoryManager : IDisposable
		{
			
			/// <summary>
			/// The finalizer calls Dispose; after an explicit Dispose, blockPointer is zero, so
			/// this second call frees nothing.
			/// </summary>
			~MemoryManager()
			{
				this.Dispose();
			}

			
			/// <summary>
			/// Decommits numBytes with MEM_DECOMMIT (16384), then releases with MEM_RELEASE (32768)
			/// and size 0, as Win32 requires for a release. The release runs only if the decommit
			/// succeeds. A pointer of zero or below counts as nothing to free and returns true.
			/// </summary>
			public static bool DeAllocateMemBlock(IntPtr lp, int numBytes)
			{
				bool released = true;
				if ((long)lp > 0L)
				{
					released = Platform.Instance.VirtualFree(lp, numBytes, 16384);
					if (released)
					{
						released = Platform.Instance.VirtualFree(lp, 0, 32768);
					}
				}

				return released;
			}
			
			/// <summary>
			/// Reserves the whole size with no access (MEM_RESERVE 8192, PAGE_NOACCESS 1), then
			/// commits it read/write (MEM_COMMIT 4096, PAGE_READWRITE 4). Errors are logged as
			/// critical and not rethrown, so a failed construction leaves blockPointer at zero or
			/// at the reserved address.
			/// </summary>
			public MemoryManager(uint blockSizeBytes, int blockCount)
			{
				this.blockCount = blockCount;
				this.blockSize = blockSizeBytes;
				// Example: 32 blocks of 4096 bytes give 131072 bytes; the product is formed in
				// long and then cast to int.
				int totalBytes = (int)((long)blockSizeBytes * blockCount);
				try
				{
					this.blockPointer = Platform.Instance.VirtualAlloc(IntPtr.Zero, totalBytes, 8192, 1);
					if (this.blockPointer.ToInt64() > 0L && Platform.Instance.VirtualAlloc(this.blockPointer, totalBytes, 4096, 4) == IntPtr.Zero)
					{
						throw new Exception("Failed to allocate virtual memory");
					}
				}
				catch (Exception ex)
				{
					Log.Critical("Error allocating block. Size: {0}, Num: {1}, TotalSize: {2}, Ptr: {3}, Ex: {4}", new object[]
					{
						blockSizeBytes,
						blockCount,
						totalBytes,
						this.blockPointer,
						ex
					});
				}
			}
			
			/// <summary>
			/// Copies bytes from the start of the given block to destPointer. Only the block index
			/// is checked, not bytes against blockSize. Block 3 of 4096-byte blocks starts 12288
			/// bytes into the region.
			/// </summary>
			public void CopyFromBlock(IntPtr destPointer, int blockNumber, int bytes)
			{
				if (blockNumber < 0 || blockNumber >= this.blockCount)
				{
					throw new Exception("Requesting block greater than has been allocated.");
				}

				IntPtr lpvSrc = Utilities.AddToIntPtr(this.blockPointer, (int)((long)blockNumber * (long)((ulong)this.blockSize)));
				Platform.Instance.MemoryCopy(destPointer, lpvSrc, (uint)bytes);
			}
			/// <summary>
			/// Copies bytes from sourcePointer into the given block and returns the block's
			/// address; the index is checked as in CopyFromBlock.
			/// </summary>
			public IntPtr CopyToBlock(IntPtr sourcePointer, int blockNumber, int bytes)
			{
				if (blockNumber < 0 || blockNumber >= this.blockCount)
				{
					throw new Exception("Requesting block greater than has been allocated.");
				}

				IntPtr intPtr = Utilities.AddToIntPtr(this.blockPointer, (int)((long)blockNumber * (long)((ulong)this.blockSize)));
				Platform.Instance.MemoryCopy(intPtr, sourcePointer, (uint)bytes);
				return intPtr;
			}

			/// <summary>
			/// The first bytes of source into block blockNumber; returns the block's address.
			/// </summary>
			public IntPtr CopyToBlock(byte[] source, int blockNumber, int bytes)
			{
				if (blockNumber < 0 || blockNumber >= this.blockCount)
				{
					throw new Exception("Requesting block greater than has been allocated.");
				}

				// Same blockNumber * blockSize offset as the other overloads, here through
				// GetBlockPointer.
				IntPtr intPtr = GetBlockPointer(blockNumber);
				System.Runtime.InteropServices.Marshal.Copy(source, 0, intPtr, bytes);
				return intPtr;
			}
			
			/// <summary>
			/// Has no range check, unlike the copy methods, so the caller must pass an index below
			/// blockCount.
			/// </summary>
			public IntPtr GetBlockPointer(int blockNumber)
			{
				return Utilities.AddToIntPtr(this.blockPointer, (int)((long)blockNumber * (long)((ulong)this.blockSize)));
			}
			
			/// <summary>
			/// A bump allocator, and nothing handed out here is freed. Requests of 1 MiB or more
			/// get their own region from VirtualAllocAndLockWrap. Smaller ones come from the
			/// current 2 MiB permanent block at permanentBlockOffset, which then advances by the
			/// size rounded up to a multiple of 4.
			/// </summary>
			public static IntPtr AllocatePermanent(int dwSize, string reason)
			{
				if (dwSize > 64000 || Platform.MemoryManager.KBytesAllocated > Platform.MemoryManager.NextMemoryInfoLog)
				{
					string format = "Allocating big memory {0} bytes, total {1}Kb, {2}";
					object[] args = new object[] { dwSize, Platform.MemoryManager.KBytesAllocated, reason };
					Log.Info(format, args);
				}

				if (dwSize >= 1048576)
				{
					return Platform.MemoryManager.VirtualAllocAndLockWrap(dwSize, reason);
				}

				// + binds tighter than the shifts, so this rounds offset plus size up to a
				// multiple of 4. Example: offset 10 and size 5 give (18 >> 2) << 2 = 16.
				int newOffset = Platform.MemoryManager.permanentBlockOffset + dwSize + 3 >> 2 << 2;
				// When no block exists yet, or the new offset would reach 2 MiB, a fresh block
				// replaces the current one, and the unused tail of the old block is not used
				// again.
				if (Platform.MemoryManager.permanentBlock == IntPtr.Zero || newOffset >= 2097152)
				{
					Platform.MemoryManager.permanentBlock = Platform.MemoryManager.VirtualAllocAndLockWrap(2097152, "PermanentBlock-" + reason);
					Platform.MemoryManager.permanentBlockCount++;
					if (Platform.MemoryManager.permanentBlock == IntPtr.Zero)
					{
						Log.Error("PermanentBlock == 0, permanent memory block could not be allocated. dwSize: {0}", new object[] { dwSize });
						return IntPtr.Zero;
					}

					// The request then starts at offset 0 of the new block, so the next offset is
					// just its rounded size.
					newOffset = dwSize + 3 >> 2 << 2;
					Platform.MemoryManager.permanentBlockOffset = 0;
				}

				IntPtr intPtr = Utilities.AddToIntPtr(Platform.MemoryManager.permanentBlock, Platform.MemoryManager.permanentBlockOffset);
				Platform.MemoryManager.permanentBlockOffset = newOffset;
				return intPtr;
			}
			/// <summary>
			/// Reserves with no access, then commits read/write, and throws if either step returns
			/// zero; the exception is logged and rethrown. The counters are raised before the
			/// calls, so they include attempts that fail. KBytesAllocated adds whole KiB only, so a
			/// request of 1500 bytes adds 1.
			/// </summary>
			public static IntPtr VirtualAllocAndLockWrap(int dwSize, string reason)
			{
				try
				{
					Platform.MemoryManager.AllocationCount++;
					Platform.MemoryManager.KBytesAllocated += dwSize >> 10;
					// Logs any request over 64000 bytes; other requests are logged only when the
					// total passes NextMemoryInfoLog, which then moves to 2048 KiB above the
					// current total.
					if (dwSize > 64000 || Platform.MemoryManager.KBytesAllocated > Platform.MemoryManager.NextMemoryInfoLog)
					{
						string format = "Allocate memory wrapper: {0}, {1} bytes, total {2}Kb, {3}";
						object[] args = new object[]
						{
							Platform.MemoryManager.AllocationCount,
							dwSize >> 10,
							Platform.MemoryManager.KBytesAllocated,
							reason
						};
						Log.Info(format, args);
						Platform.MemoryManager.NextMemoryInfoLog = Platform.MemoryManager.KBytesAllocated + 2048;
					}

					IntPtr intPtr = Platform.Instance.VirtualAlloc(IntPtr.Zero, dwSize, 8192, 1);
					if (intPtr == IntPtr.Zero)
					{
						throw new Exception("Failed to allocate virtual memory, wrap, size: " + dwSize + ", total allocated KiB: " + Platform.MemoryManager.KBytesAllocated + ". Check available memory?");
					}
					intPtr = Platform.Instance.VirtualAlloc(intPtr, dwSize, 4096, 4);
					if (intPtr == IntPtr.Zero)
					{
						throw new Exception("Failed to commit virtual memory, wrap, size: " + dwSize + ", total allocated KiB: " + Platform.MemoryManager.KBytesAllocated + ". Check available memory?");
					}
					// _Allocations maps each committed address to its size; an address already
					// present is only warned about and keeps its first size.
					if (Platform.MemoryManager._Allocations.ContainsKey(intPtr))
					{
						Log.Warn("Allocated Same block twice: {0}", new object[] { intPtr });
					}
					else
					{
						Platform.MemoryManager._Allocations.Add(intPtr, dwSize);
					}

					return intPtr;
				}
				catch (Exception ex)
				{
					Log.Error("VirtualAllocAndLockWrap failed. Size: {0} Ex: {1}", new object[] { dwSize, ex });
					throw ex;
				}
			}
			/// <summary>
			/// Frees blockSize * blockCount bytes at blockPointer and zeroes the pointer, so later
			/// calls free nothing.
			/// </summary>
			public void Dispose()
			{
				Platform.MemoryManager.DeAllocateMemBlock(this.blockPointer, (int)((ulong)this.blockSize * (ulong)this.blockCount));
				this.blockPointer = IntPtr.Zero;
			}
			public static Dictionary<IntPtr, int> _Allocations = new Dictionary<IntPtr, int>();
			public static int KBytesAllocated = 0;
			public static int NextMemoryInfoLog = 2048;
			public static int AllocationCount;
			private IntPtr blockPointer;
			private uint blockSize;
			private int blockCount;
			private static IntPtr permanentBlock = IntPtr.Zero;
			private static int permanentBlockOffset = 0;
			private static int permanentBlockCount = 0;
			public const int PAGE_SIZE = 131072;
			public const int PAGE_NOACCESS = 1;
			public const int PAGE_READONLY = 2;
			public const int PAGE_READWRITE = 4;
			public const int PAGE_WRITECOPY = 8;
			public const int PAGE_EXECUTE = 16;
			public const int PAGE_EXECUTE_READ = 32;
			public const int PAGE_EXECUTE_READWRITE = 64;
			public const int PAGE_EXECUTE_WRITECOPY = 128;
			public const int PAGE_GUARD = 256;
			public const int PAGE_NOCACHE = 512;
			public const int PAGE_WRITECOMBINE = 1024;
			/// <summary>
			/// The literal flags passed above are MEM_COMMIT 4096, MEM_RESERVE 8192, MEM_DECOMMIT
			/// 16384 and MEM_RELEASE 32768 from this list.
			/// </summary>
			public const int MEM_COMMIT = 4096;
			public const int MEM_RESERVE = 8192;
			public const int MEM_DECOMMIT = 16384;
			public const int MEM_RELEASE = 32768;
			public const int MEM_FREE = 65536;
			public const int MEM_PRIVATE = 131072;
			public const int MEM_MAPPED = 262144;
			public const int MEM_RESET = 524288;
			public const int MEM_TOP_DOWN = 1048576;
			public const int MEM_WRITE_WATCH = 2097152;
			public const int MEM_PHYSICAL = 4194304;
			public const int MEM_ROTATE = 8388608;
			public const int MEM_LARGE_PAGES = 536870912;
		}

		public static class DisplayOrientation
		{
			
			[global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsEx")]
			
			private static extern int ChangeDisplaySettingsEx(string deviceName, ref Platform.DisplayOrientation.DeviceMode deviceMode, IntPtr hwnd, int flags, IntPtr param);

			
			/// <summary>
			/// Asks for the current orientation with DM_DISPLAYORIENTATION in test mode and casts
			/// the returned number to DisplayOrientationMode; a call that does not return 0 throws.
			/// </summary>
			public static DisplayOrientationMode GetOrientation()
			{
				int currentMode = 0;
				if (!Platform.DisplayOrientation.QueryDisplaySettings(8388608, 2, ref currentMode))
				{
					throw new Exception("Failed to query orientation, error: ");
				}

				return (DisplayOrientationMode)currentMode;
			}
			
			public static void SetOrientation(DisplayOrientationMode displayOrientation)
			{
			}
			
			/// <summary>
			/// Same query with DM_DISPLAYQUERYORIENTATION, which reports the supported orientations
			/// instead of the current one.
			/// </summary>
			public static DisplayOrientationMode GetSupportedOrientation()
			{
				int supported = 0;
				if (!Platform.DisplayOrientation.QueryDisplaySettings(16777216, 2, ref supported))
				{
					throw new Exception("Failed to query orientation, error: ");
				}

				return (DisplayOrientationMode)supported;
			}

			/// <summary>
			/// Fills a DEVMODE with its own size, as the API requires, and with the field flag to
			/// read. It then calls ChangeDisplaySettingsEx with flags 2 (CDS_TEST), so the display
			/// is not changed, and copies DisplayOrientation2 back into current. Returns true only
			/// when the call returns 0.
			/// </summary>
			private static bool QueryDisplaySettings(int mode, int flags, ref int current)
			{
				Platform.DisplayOrientation.DeviceMode deviceMode = default(Platform.DisplayOrientation.DeviceMode);
				deviceMode.Size = (short)Marshal.SizeOf<Platform.DisplayOrientation.DeviceMode>(deviceMode);
				deviceMode.Fields = mode;
				deviceMode.DisplayOrientation2 = current;
				int result = ChangeDisplaySettingsEx(null, ref deviceMode, IntPtr.Zero, flags, IntPtr.Zero);
				current = deviceMode.DisplayOrientation2;
				return result == 0;
			}

			
			private const int DM_DISPLAYQUERYORIENTATION = 16777216;
			
			private const int DM_DISPLAYORIENTATION = 8388608;
			
			private const int CDS_TEST = 2;
			
			private const int CDS_RESET = 1073741824;

			/// <summary>
			/// Field order follows the native DEVMODE structure; DisplayOrientation2 is the member
			/// that QueryDisplaySettings writes and reads back.
			/// </summary>
			internal struct DeviceMode
			{
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
				public string DeviceName;

				public short SpecVersion;
				public short DriverVersion;
				public short Size;
				public short DriverExtra;
				public int Fields;
				public short Orientation;
				public short PaperSize;
				public short PaperLength;
				public short PaperWidth;
				public short Scale;
				public short Copies;
				public short DefaultSource;
				public short PrintQuality;
				public short Color;
				public short Duplex;
				public short YResolution;
				public short TTOption;
				public short Collate;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
				public string FormName;

				public short LogPixels;
				public int BitsPerPel;
				public int PelsWidth;
				public int PelsHeight;
				public int DisplayFlags;
				public int DisplayFrequency;
				public int DisplayOrientation2;
			}
		}

		/// <summary>
		/// Carries ExecuteOnNextTick's arguments into the method that Lock.Execute runs.
		/// </summary>
		private sealed class NextTickContext
		{
			
			public System.Action Method;
			public string Reason;
			public Platform Owner;
			
			/// <summary>
			/// If RaiseTick has already taken the current queue, switches to a free one first, so
			/// an action is never added to a queue being drained.
			/// </summary>
			internal void EnqueueTickAction()
			{
				if (this.Owner.currentQueue.IsPending)
				{
					this.Owner.currentQueue = this.Owner.GetFreeQueue();
				}

				Platform.TickAction tickAction = default(Platform.TickAction);
				tickAction.Method = this.Method;
				tickAction.Reason = this.Reason;
				this.Owner.currentQueue.Add(tickAction);
			}
		}

		/// <summary>
		/// Carries the queue chosen inside Lock.Execute back to RaiseTick.
		/// </summary>
		private sealed class RaiseTickContext
		{
			
			public Platform.TickQueue Queue;
			public Platform Owner;
			
			internal void PrepareQueue()
			{
				if (this.Owner.currentQueue.IsPending)
				{
					this.Owner.currentQueue = this.Owner.GetFreeQueue();
				}

				this.Queue = this.Owner.currentQueue;
				this.Queue.IsPending = true;
			}
		}

		
		/// <summary>
		/// The combined Tick handlers, written only through the event accessors.
		/// </summary>
		private Action tickHandlers;
		/// <summary>
		/// Passed to Lock.Execute by both ExecuteOnNextTick and RaiseTick around switching
		/// currentQueue.
		/// </summary>
		private object syncRoot = new object();
		private bool isRaisingTick;
		/// <summary>
		/// Every queue made so far; the constructor replaces this list with one holding the first
		/// queue.
		/// </summary>
		private List<Platform.TickQueue> tickQueues = new List<Platform.TickQueue>();
		/// <summary>
		/// The queue that receives new ExecuteOnNextTick actions.
		/// </summary>
		private Platform.TickQueue currentQueue;
		/// <summary>
		/// Application time before which ProcessDelayedActions returns at once.
		/// </summary>
		private Time nextDelayedCheck;
		/// <summary>
		/// Filled from any thread and locked on itself.
		/// </summary>
		private List<Platform.DelayedAction> pendingDelayedActions = new List<Platform.DelayedAction>();
		/// <summary>
		/// Read and changed only inside ProcessDelayedActions.
		/// </summary>
		private List<Platform.DelayedAction> delayedActions = new List<Platform.DelayedAction>();
	}
}
