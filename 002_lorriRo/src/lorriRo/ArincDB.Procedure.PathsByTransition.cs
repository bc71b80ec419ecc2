using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo
{
	public partial class ArincDB
	{
		public abstract partial class Procedure<T> : IProcedure where T : ProcedureElement
		{
			/// <summary>
			/// Returns sets of procedure path legs, sorted by procedure transition.
			/// The returned path sets include both "entry" (transition to common) and "exit" (common to transition) legs.
			/// The sets are left so that simple iteration lists common legs multiple times (once per transition combination).
			/// </summary>
			public IEnumerable<IProcedurePathSet> GetPathsByTransition()
			{
				// With only Transitions1, each entry transition yields one set; when it merely
				// repeats the start of CommonPath it is dropped and the set is keyed by its ID
				// alone.
				if (Transitions1 != null)
				{
					if (Transitions2 == null)
					{
						foreach (var t1 in Transitions1.Values)
						{
							var t = t1;
							// A transition that starts where CommonPath starts and whose later
							// waypoints all match it adds no legs of its own.
							if (CommonPath != null && CommonPath.FirstWaypointID.EncodedValue == t1.FirstWaypointID.EncodedValue)
							{
								if (t1.WaypointCount == 1)
								{
									t = null;
								}
								else if (t1.WaypointCount <= CommonPath.WaypointCount)
								{
									bool match = true;
									// Index 0 is skipped because the first waypoints already
									// matched by encoded ID.
									for (int i = 1; i < t1.WaypointCount; ++i)
										match &= t1.Waypoints[i].IsEquivalent(CommonPath.Waypoints[i]);
									if (match)
									{
										t = null; // path is just the CommonPath; treat it as a transition 1 path only.
									}
								}
							}
							var pathSet = new ProcedurePath<T>.Set(t1.FullID, this, t, CommonPath);
							yield return pathSet;
						}
					}
					else
					{
						// Departures with several entry transitions also list exit-only choices,
						// so each exit can be picked without choosing an entry.
						if (PlateType == Charts.Type.Departure && Transitions1.Count > 1)
						{
							foreach (var t in Transitions2.Values)
							{
								var pathSet = new ProcedurePath<T>.Set(StringTable.Lookup(23701) + t.FullID, this, null, CommonPath, t);
								yield return pathSet;
							}
						}
						// Every entry is paired with every exit, so CommonPath appears once per
						// combination; 3 entries and 2 exits give 6 sets.
						foreach (var common in Transitions1.Values)
						{
							foreach (var t in Transitions2.Values)
							{
								var pathSet = new ProcedurePath<T>.Set(common.FullID + ".." + t.FullID, this, common, CommonPath, t);
								yield return pathSet;
							}
						}
					}
				}
				else if (Transitions2 != null)
				{
					foreach (var t in Transitions2.Values)
					{
						var pathSet = new ProcedurePath<T>.Set(t.FullID, this, null, CommonPath, t);
						yield return pathSet;
					}
				}
				else
				{
					// With no transitions at all, a single set holds only CommonPath.
					var pathSet = new ProcedurePath<T>.Set("Common", this, null, CommonPath);
					yield return pathSet;
				}
			}
		}
	}
}
