using System;
using System.IO;
using System.Runtime.CompilerServices;
using lorriRo;
using lorriRo.Application;

// Static set-up of the program's types forms cycles that only close in one order, so the tests
// run one at a time, and each test class first brings the types up in the program's order.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Scene.Tests
{
	static class StartOrder
	{
		// The program's own start (tests/Shared/ProgramStart.cs) on a fresh device folder: the
		// constants, the user settings, the main window, MapOverlayManager's start and
		// InitializeApplication (the map, the GPS, the aircraft state, the alert manager with its
		// updaters, auto-taxi).
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Ensure()
		{
			GC.KeepAlive(ProgramStart.Window);
		}

		// The GPS the start made the position source.
		internal static GPS Services()
		{
			Ensure();
			return AppState.Gps;
		}
	}
}
