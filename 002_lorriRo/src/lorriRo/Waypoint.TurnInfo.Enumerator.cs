using System;

namespace lorriRo
{
	public partial class Waypoint
	{
		public partial class TurnInfo
		{
			internal sealed partial class ArcCoordinateEnumerator
			{
				/// <summary>-2 before the first enumeration, then the states of MoveNext.</summary>
				private int state;
				private Coordinate current;
				private Angle arcAngle;
				private int arcIndex;
				private Coordinate arcPoint;
				private readonly int initialThreadId;

				/// <summary>The turn whose arc is enumerated.</summary>
				public TurnInfo Owner;
				/// <summary>The last point, given when the enumerable is made.</summary>
				public Coordinate FinalLocation;

				public ArcCoordinateEnumerator(int state)
				{
					this.state = state;
					initialThreadId = Environment.CurrentManagedThreadId;
				}

				void IDisposable.Dispose()
				{
					state = -1;
				}
			}
		}
	}
}
