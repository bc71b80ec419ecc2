using System;
using System.Runtime.CompilerServices;

// Static set-up of the program's types forms cycles that only close in one order, so the tests
// run one at a time, and each test class first brings the types up in the program's order.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Esectional.Scene.Tests
{
	static class StartOrder
	{
		// Time first: it brings up AppState, the flight plan and then the flight phase manager. A
		// test that reached FlightPhaseManager first would meet the flight plan's set-up asking
		// for the manager while it is being built.
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Ensure()
		{
			GC.KeepAlive(lorriRo.Time.ApplicationTime);
		}
	}
}
