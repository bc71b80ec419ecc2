using System.Threading;

namespace lorriRo
{
	/// <summary>
	/// The map's render work as the Windows platform's shutdown stops it: Abort makes the
	/// render in progress give up (AviationMap.AbortInProgressRender), WaitForIdle waits until the
	/// current map no longer renders.
	/// </summary>
	internal class MapWorkingThread
	{
		private static readonly MapWorkingThread instance = new MapWorkingThread();

		/// <summary>
		/// The map's render work; null while no map exists.
		/// </summary>
		public static MapWorkingThread Instance
		{
			get { return AviationMap.Instance != null ? instance : null; }
		}

		public void Abort()
		{
			AviationMap.Instance.AbortInProgressRender("MapWorkingThread.Abort");
		}

		/// <summary>
		/// Waits (100 ms steps) until no render runs; with a limit, at most 42 steps (4.2 s), as
		/// the other shutdown waits.
		/// </summary>
		public void WaitForIdle(bool limited)
		{
			int steps = 0;
			while (IsBusy && (!limited || steps < 42))
			{
				steps++;
				Thread.Sleep(100);
			}
		}

		public bool IsBusy
		{
			get
			{
				AviationMap map = AviationMap.Instance;
				return map != null && map.CurrentMap != null && map.CurrentMap.Rendering;
			}
		}
	}
}
