/*
 * Picks which TAF stubs and winds-aloft reports a Controller keeps, and holds small state objects
 * for distance and sort callbacks. TafFilter and WindsFilter each take one of two paths. With
 * buffered input, every buffered item is checked against the Controller's per-airport dictionary,
 * and the stored entry is either used in its place or removed. Otherwise the dictionary itself is
 * scanned and only entries inside a rectangle are kept. Both paths drop expired reports unless
 * DisableReportExpiration is set. The remaining classes carry an origin, a limit or a key into
 * methods that build distance entries, test range, store parsed winds and order METAR stubs by
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using static lorriRo.Utilities;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class Controller
		{
			internal sealed partial class TafFilter
			{
				/// <summary>
				/// Appends the surviving stubs to FilteredStubs; it never clears the list first, so
				/// a caller that reuses the filter must empty it itself.
				/// </summary>
				internal void Filter()
				{
					// The buffered path does no Area test, so buffered stubs anywhere are kept if
					// they have not expired.
					if (this.IncludeExpired && this.Host.tafBuffer.Count > 0)
					{
						foreach (var buffered in this.Host.tafBuffer)
						{
							Taf.Stub stub = buffered;
							Taf.Stub curStub;
							if (this.Host.tafsByAirport.TryGetValue(stub.AirportID, out curStub))
							{
								// A stored stub posted strictly earlier is removed from both
								// tafsByAirport and Taf.Stub.TafUpdates, and the buffered stub is
								// kept. On a tie, or when the stored stub is newer, the stored one
								// is used instead.
								if (curStub.PostedDate_UTC.CodedValue < buffered.PostedDate_UTC.CodedValue)
								{
									this.Host.tafsByAirport.Remove(buffered.AirportID);
									Taf.Stub.TafUpdates.Remove(buffered.AirportID);
								}
								else
								{
									stub = curStub;
								}
							}

							// A stub whose end time equals CurrentTime counts as expired and is
							// skipped.
							if (!DisableReportExpiration && stub.EndTimeUTC.CodedValue <= this.CurrentTime.CodedValue)
								continue;

							this.FilteredStubs.Add(stub);
						}
					}
					else
					{
						foreach (var stub in this.Host.tafsByAirport.Values)
						{
							if (!this.Area.ContainsCoord(stub.Location))
								continue;

							if (!DisableReportExpiration && stub.EndTimeUTC.CodedValue <= this.CurrentTime.CodedValue)
								continue;

							this.FilteredStubs.Add(stub);
						}
					}
				}
			}

			/// <summary>
			/// Holds the origin and limit that a wind-to-distance mapping and a range test share
			/// during a center search.
			/// </summary>
			internal sealed class WindsCenterSearchState
			{
				public Coordinate Origin;
				public Distance MaxDistance;

				internal WindsAloftDistanceEntry<WindsAloft, Distance> ToDistancePair(WindsAloft wind)
				{
					return new WindsAloftDistanceEntry<WindsAloft, Distance>(wind, Distance.BetweenCoords(wind.Location, this.Origin));
				}

				internal bool IsWithinRange(WindsAloftDistanceEntry<WindsAloft, Distance> a)
				{
					// This is a strict comparison, so a report exactly MaxDistance away is
					// excluded.
					return a.dist < this.MaxDistance;
				}
			}

			internal sealed class WindsFilter
			{
				public List<WindsAloft> SourceWinds;
				public DateTime CutoffTime;
				public List<WindsAloft> KeptWinds;
				public GeoRectangle Bounds;
				public Controller Owner;

				/// <summary>
				/// Adds the chosen reports to KeptWinds without clearing it. Which path runs
				/// depends on whether the owner's sectorTree is ready, not on whether SourceWinds
				/// holds anything.
				/// </summary>
				internal void FilterWinds()
				{
					if (this.Owner.sectorTree.IsReadyForUse)
					{
						foreach (var buffered in this.SourceWinds)
						{
							WindsAloft wind = buffered;
							WindsAloft curUpdate;
							if (this.Owner.windsByAirport.TryGetValue(wind.Airport, out curUpdate))
							{
								// The stored report wins only when it has a forecast list and was
								// reported strictly later than the buffered one. Otherwise the
								// stored entry is removed and the buffered report goes on to the
								// cutoff test.
								if (curUpdate.Forcasts != null && curUpdate.DateReported_UTC > wind.DateReported_UTC)
								{
									if (buffered.Airport != wind.Airport)
										wind = this.Owner.windsByAirport[buffered.Airport];
									else
										wind = curUpdate;
								}
								else
								{
									this.Owner.windsByAirport.Remove(buffered.Airport);
								}
							}

							// A report dated exactly at CutoffTime is dropped as well.
							if (!DisableReportExpiration && wind.DateReported_UTC <= this.CutoffTime)
								continue;

							this.KeptWinds.Add(wind);
						}
					}
					else
					{
						var windsaloftToLook = this.Owner.windsByAirport.Values.ToArray();
						for (int i = 0; i < windsaloftToLook.Length; i++)
						{
							var winds = windsaloftToLook[i];
							if (!this.Bounds.ContainsCoord(winds.Location))
								continue;
							// Only this path skips reports with a null Forcasts list; buffered
							// reports are not checked for it.
							if (winds.Forcasts == null)
								continue;

							if (!DisableReportExpiration && winds.DateReported_UTC <= this.CutoffTime)
								continue;

							this.KeptWinds.Add(winds);
						}
					}
				}
			}

			internal sealed class WindsFindAllState
			{
				public Coordinate Center;
				public Distance Radius;

				internal WindsAloftDistanceEntry<WindsAloft, Distance> ToDistanceEntry(WindsAloft wind)
				{
					return new WindsAloftDistanceEntry<WindsAloft, Distance>(wind, Distance.BetweenCoords(wind.Location, this.Center));
				}

				internal bool IsWithinRadius(WindsAloftDistanceEntry<WindsAloft, Distance> a)
				{
					return a.dist < this.Radius;
				}
			}

			/// <summary>
			/// Pairs a dictionary key with the Controller whose windsByAirport it indexes, for use
			/// by WindsParseState.
			/// </summary>
			internal sealed class AirportKeyContext
			{
				public string Key;
				public Controller Owner;
			}

			internal sealed class WindsParseState
			{
				public WindsAloft Winds;
				public AirportKeyContext Context;

				internal void StoreWinds()
				{
					// Indexer assignment adds a new entry or silently replaces an earlier report
					// for the same key.
					this.Context.Owner.windsByAirport[this.Context.Key] = this.Winds;
				}
			}

			internal sealed class MetarDistanceComparer
			{
				public Coordinate Origin;
				public Controller Owner;

				/// <summary>
				/// Returns a negative value when a is nearer Origin by DistanceSquared, so a sort
				/// using it puts the nearest stubs first.
				/// </summary>
				internal int CompareByDistance(Metar.Stub a, Metar.Stub b)
				{
					var adist = this.Owner.DistanceSquared(this.Origin, a.Location);
					var bdist = this.Owner.DistanceSquared(this.Origin, b.Location);
					return adist.CompareTo(bdist);
				}
			}

			internal sealed class MetarProximityComparer
			{
				public Coordinate Origin;
				public Controller Owner;

				/// <summary>
				/// Gives the same ordering as CompareByDistance, nearest stub first.
				/// </summary>
				internal int CompareByProximity(Metar.Stub a, Metar.Stub b)
				{
					var adist = this.Owner.DistanceSquared(this.Origin, a.Location);
					var bdist = this.Owner.DistanceSquared(this.Origin, b.Location);
					return adist.CompareTo(bdist);
				}
			}
		}
	}
}
