/*
 * Collects the obstructions near a route leg into a list ordered by normalized distance along the
 * route. Query searches the high-resolution sector tree for candidates, then under Lock calls
 * _add. _add drops candidates too far from the line, keeps the tallest per distance unit in
 * UnfilteredList, and appends them to FilteredList with leg-relative distances mapped onto the
 * whole route. _advanceSpacing then thins FilteredList. FilteredList and filteredListNotUnique
 * grow across Query calls, so ResetQuery must run before the legs of a new route are queried.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class RouteData
	{
		public class ObstructionQuery
		{
			#region Object Methods
			/// <summary>
			/// Linear scan over FilteredList; the longitude base-unit comparison is a cheap
			/// pre-check before the fuller IsEqualTo test.
			/// </summary>
			public bool IsContainedInList(Obstruction obstr) {
				foreach (var other in FilteredList) {
					if (obstr.Location.Longitude.BaseUnits == other.Obstruction.Location.Longitude.BaseUnits) {
						if (obstr.IsEqualTo(other.Obstruction)) {
							return true;
						}
					}
				}

				return false;
			}

			#region Actions
			public void ResetQuery() {
				lorriRo.Lock.Execute(Lock, "Obstructions.Reset", _resetQueryNoLock);
				MaxObstructionElevation = Altitude.MinimumAltitude;
			}

			/// <summary>
			/// The tree search runs outside Lock; only the merge into FilteredList and the thinning
			/// take it, and both are skipped when the search finds nothing.
			/// </summary>
			public void Query(MathUtil.DistanceFromLineCalculator dfl, Coordinate1 queryPadding, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
				lorriRo.Data.SectorTree<Obstruction> tree = Obstruction.Database.Instance.HiRezData;
				tree.Search(dfl, ref foundObstructions);

				if (foundObstructions.Count > 0) {
					lorriRo.Lock.Execute(Lock, "Obstructions.Add", () => {
						_add(dfl, normalizedStartDistance, normalizedDistanceSpan);

						// Thinning covers the whole FilteredList, so entries added by earlier legs
						// are thinned again together with this leg's entries.
						if (applySpacingFilter) {
							if (FilteredList.Count > 0) {
								_advanceSpacing(DefaultNormalizedObstructionSpacing);
							}
						}
					});
				}
			}
			#endregion

			#region Work Methods
			private void _resetQueryNoLock() {
				FilteredList.Clear();
				filteredListNotUnique.Clear();
			}

			private void _add(MathUtil.DistanceFromLineCalculator dfl, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
				// Once earlier legs have contributed entries, candidates behind this leg's start
				// (negative distance) are dropped below, because the previous leg already covered
				// them.
				bool hadFilteredEntries = FilteredList.Count > 0;
				long maxBaseUnitsFromLine = dfl.ScaledMaxUnitsFromLine;
				double slope = dfl.Slope;
				long c = dfl.Offset;
				int adv = 0, discard = 0;

				UnfilteredList.Clear();

				foreach (Obstruction obstr in foundObstructions) {
					// Offset of the obstruction from the line lat = slope * lon + c, in latitude
					// base units; its absolute value is compared with the calculator's limit.
					long dist = ((long)(slope * obstr.Location.Longitude.BaseUnits) - obstr.Location.Latitude.BaseUnits) + c;
					if (dist < 0L) {
						dist = -dist;
					}

					if (dist > maxBaseUnitsFromLine) {
						++discard;
						continue;
					}

					Coordinate nearestRoutePoint;
					IntegerFloats.Scalar10 normalizedDistance = dfl.FindNormalizedDistanceFromStartLocation(obstr.Location, out nearestRoutePoint);

					if (hadFilteredEntries && normalizedDistance._Units < 0) {
						continue;
					}

					Altitude terrain = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, obstr.Location);
					// The base is the top MSL minus the height AGL, lowered to terrain when
					// terrain is lower. For example, MSL 1500 and AGL 300 give 1200, and terrain
					// at 1100 makes it 1100.
					Altitude baseElev = obstr.MSL_Max - obstr.AGL_Max;
					if (baseElev > terrain) {
						baseElev = terrain;
					}

					Entry entry = new Entry();
					entry.Obstruction = obstr;
					entry.NormalizedDistanceFromStart = normalizedDistance;
					entry.ClosestRoutePoint = nearestRoutePoint;
					entry.MSL_Base = baseElev;

					int distU10 = normalizedDistance._Units;

					// The key is the normalized distance in 1/1024 units, so two obstructions at
					// the same unit collide and only the taller MSL_Max survives.
					if (UnfilteredList.ContainsKey(distU10)) {
						var existing = UnfilteredList[distU10];
						if (existing.Obstruction.MSL_Max < entry.Obstruction.MSL_Max) {
							UnfilteredList.Remove(distU10);
							UnfilteredList.Add(distU10, entry);
						}
					} else {
						UnfilteredList.Add(distU10, entry);
					}

					++adv;
				}

				// A span of 1024 means this leg is the whole route, as in the projection, so
				// entries go in untransformed and undeduplicated, negative and beyond-end
				// distances included.
				if (normalizedDistanceSpan._Units == 1024) {
					FilteredList.AddRange(UnfilteredList.Values);
				} else {
					foreach (var pair in UnfilteredList.Values) {
						var candidate = pair;

						if (candidate.NormalizedDistanceFromStart._Units < 0) {
							continue;
						}

						// filteredListNotUnique holds entries that lay beyond a previous leg's
						// end. If the same obstruction reappears on this leg, the earlier copy is
						// removed from both lists, so it is listed once, at this leg's position.
						for (int i = filteredListNotUnique.Count - 1; i >= 0; --i) {
							var previousLegEntry = filteredListNotUnique[i];

							if (previousLegEntry.Obstruction.IsEqualTo(candidate.Obstruction)) {
								for (int j = 0; j < FilteredList.Count; ++j) {
									var filteredEntry = FilteredList[j];

									if (filteredEntry.Obstruction.IsEqualTo(previousLegEntry.Obstruction)) {
										FilteredList.RemoveAt(j);
										filteredListNotUnique.RemoveAt(i);
										break;
									}
								}

								break;
							}
						}

						// The beyond-end test must run before the transform, because it relies on
						// leg-relative units where 1024 is the leg end.
						if (candidate.NormalizedDistanceFromStart._Units > 1024) {
							this.filteredListNotUnique.Add(candidate);
						}
						
						candidate.TransformDistanceFromStart(normalizedStartDistance, normalizedDistanceSpan);
						FilteredList.Add(candidate);
					}
				}

				DebugTimer.SetEventResult("Obstruction Query Count", adv);
				DebugTimer.SetEventResult("Obstruction NQuery Count", discard);
			}

			/// <summary>
			/// Walks FilteredList from its end toward its start, grouping entries within
			/// normalizedThreshold units of an anchor and keeping only the tallest of each group.
			/// The list must be non-empty. Example with spacing 8: distances 100, 104 and 110 with
			/// heights 500, 900 and 700 leave 100 and 104, since 104 replaces 110 and 100 lies 10
			/// units from the anchor at 110.
			/// </summary>
			private void _advanceSpacing(IntegerFloats.Scalar10 normalizedThreshold) {
				int onSpacing = normalizedThreshold._Units;
				int peakIndex = FilteredList.Count - 1;
				Entry anchor = FilteredList[peakIndex];
				Entry peak = FilteredList[peakIndex];

				for (int j = FilteredList.Count - 1; j >= 0; --j) {
					Entry entry = FilteredList[j];

					if ((anchor.NormalizedDistanceFromStart._Units - entry.NormalizedDistanceFromStart._Units) > onSpacing) {
						anchor = entry;
						peak = entry;
						peakIndex = j;
						continue;
					}

					// A taller entry replaces the current peak. The removal at peakIndex leaves
					// lower indices unchanged, so j stays valid.
					if (entry.Obstruction.MSL_Max._Feet > peak.Obstruction.MSL_Max._Feet) {
						if (peakIndex >= 0 && peakIndex < FilteredList.Count) {
							FilteredList.RemoveAt(peakIndex);
						}

						peak = entry;
						peakIndex = j;
						continue;
					}

					// This skips the starting entry, which is both anchor and peak on the first
					// pass.
					if (peakIndex == j) {
						continue;
					}

					// Removing index j shifts every later entry down by one, and the peak is
					// always later in the list, so peakIndex is decremented with it.
					FilteredList.RemoveAt(j);
					--peakIndex;
				}
			}
			#endregion
			#endregion

			#region Fields
			public static IntegerFloats.Scalar10 DefaultNormalizedObstructionSpacing;
			/// <summary>
			/// The default thinning distance is 8 of the 1024 units in a span.
			/// </summary>
			static ObstructionQuery() {
				IntegerFloats.Scalar10 norm = default(IntegerFloats.Scalar10);
				norm._Units = 8;
				DefaultNormalizedObstructionSpacing = norm;
			}

			public bool IsEmpty {
				get {
					return FilteredList.Count == 0;
				}
			}
			/// <summary>
			/// Candidate list passed by ref to the sector-tree search and read by _add under Lock.
			/// </summary>
			private List<Obstruction> foundObstructions;
			private bool             applySpacingFilter = true;
			public Altitude           MaxObstructionElevation;
			public List<Entry> FilteredList          = new List<Entry>();
			private List<Entry>			  filteredListNotUnique = new List<Entry>();
			/// <summary>
			/// Rebuilt on each _add, with at most one entry per distance unit, sorted by distance.
			/// </summary>
			public SortedList<int, Entry> UnfilteredList       = new SortedList<int, Entry>();
			public readonly object		   Lock               = new object();


			public partial struct Entry : IEquivalence
			{
				#region Object Methods
				public override string ToString() {
					return "{ Dist: " + NormalizedDistanceFromStart + ", " + Obstruction;
				}

				public bool IsEquivalentTo(IEquivalence otherItem) {
					return otherItem is Entry && Obstruction != null && Obstruction.IsEqualTo(((Entry)otherItem).Obstruction);
				}

				/// <summary>
				/// Clamps the distance to 0..1024 within the leg, then maps it into route units.
				/// Example: start 512, span 256 and distance 600 give 512 + (600 * 256 &gt;&gt; 10)
				/// = 662; a distance of 1200 clamps to 1024 and gives 768.
				/// </summary>
				public void TransformDistanceFromStart(IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
					NormalizedDistanceFromStart._Units = MathUtil.Clamp(NormalizedDistanceFromStart._Units, 0, 1024);

					int offsU1024 = normalizedStartDistance._Units;
					int distU1024 = normalizedDistanceSpan._Units;

					NormalizedDistanceFromStart._Units = offsU1024 + ((NormalizedDistanceFromStart._Units * distU1024) >> 10);
				}
				#endregion

				#region Fields
				public static readonly Entry Invalid;
				/// <summary>
				/// Invalid's distance lies far beyond any value TransformDistanceFromStart can
				/// produce.
				/// </summary>
				static Entry() {
					Invalid = new Entry();
					Invalid.NormalizedDistanceFromStart = new IntegerFloats.Scalar10() { _Units = Int32.MaxValue >> 1 };
				}

				public Obstruction Obstruction;
				public Altitude MSL_Base;
				public IntegerFloats.Scalar10 NormalizedDistanceFromStart;
				public Coordinate ClosestRoutePoint;
				#endregion
			}
			#endregion
		}
	}
}
