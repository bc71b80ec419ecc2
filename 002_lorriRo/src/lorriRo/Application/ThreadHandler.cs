using System;
using System.Collections.Generic;
using System.Threading;

namespace lorriRo.Application
{
	/// <summary>
	/// Creates threads, and keeps track of how to shut them down on application closing.
	/// </summary>
	public class ThreadHandler
	{
		/// <summary>
		/// Shutdown actions for threads not started through CreateThread, keyed by thread so
		/// registering the same thread again replaces its action.
		/// </summary>
		public static Dictionary<Thread, Action> OtherThreads = new Dictionary<Thread, Action>();

		private readonly string _name;
		private readonly Action _method;
		private Thread _thread;
		private Func<string> _monitorMethod;

		public static void AddShutdownThread( Thread t, Action shutdownMethod )
		{
			OtherThreads[t] = shutdownMethod;
		}

		/// <summary>
		/// Creates a background thread that is properly named and culture-handled,
		/// and sets Name and IsBackground on the thread. Still needs to be Start()ed.
		/// </summary>
		/// <param name="name">The Name of the Thread. Avoid spaces in name.</param>
		/// <param name="action">The Action to run on the thread.</param>
		/// <returns>The newly created thread.</returns>
		public static Thread CreateThread(string name, Action action)
		{
			return CreateThread(name, action, null);
		}

		/// <summary>
		/// Creates a background thread that is properly named and culture-handled,
		/// and sets Name and IsBackground on the thread. Still needs to be Start()ed.
		/// </summary>
		/// <param name="name">The Name of the Thread. Avoid spaces in name.</param>
		/// <param name="action">The Action to run on the thread.</param>
		/// <param name="monitorMethod">A method to call when monitoring this thread via the WatchDog.</param>
		/// <returns>The newly created thread.</returns>
		public static Thread CreateThread(string name, Action action, Func<string> monitorMethod)
		{
			ThreadHandler handler = new ThreadHandler(name, action, monitorMethod);

			// The thread runs TrueMethod rather than the action itself, so an exception is logged
			// instead of ending the process, and watchdog registration wraps the whole run.
			Thread thread = new Thread(handler.TrueMethod);
			thread.Name = name;
			thread.IsBackground = true;
			Utilities.SetCulture(thread);

			// Set before returning, and so before the caller can Start the thread, which
			// TrueMethod needs to register it with the WatchDog.
			handler._thread = thread;
			return thread;
		}

		public ThreadHandler(string name, Action action, Func<string> monitorMethod)
		{
			_name = name;
			_method = action;
			_monitorMethod = monitorMethod;
		}

		/// <summary>
		/// Only threads given a monitor method are registered with the WatchDog. They are always
		/// removed in the finally block, even when the action throws.
		/// </summary>
		private void TrueMethod()
		{
			try
			{
				if (_monitorMethod != null)
				{
					WatchDog.RegisterThread(_name, _thread, _monitorMethod);
				}

				_method.Invoke();
			}
			catch (Exception e)
			{
				Log.Error("Error in thread {0}: {1}", _name, e);
			}
			finally
			{
				if (_monitorMethod != null)
				{
					WatchDog.RemoveThread(_name);
				}

				Log.Info("Thread {0} done", _name);
			}
		}
	}
}
