/*
 * Holds a flight plan's ordered waypoints and keeps everything derived from them in step with
 * edits: links between neighbours, 1-based indices, leg distances, generated turn points, take-off
 * end points, segments, times, fuel and wind samples. Most edits (Add, Insert, RemoveAt, Clear,
 * Reverse) end in UpdateRouteData, which runs RecalculateRoute and then notifies the owning plan.
 * RecalculateRoute strips generated end points and procedural points, relinks the waypoints
 * through LinkWaypoints (which can insert fresh turn arcs), then builds segments, winds and time
 * and fuel totals in CalculateRouteData before raising RouteUpdated. The selected index is shifted
 * by hand on insertion and removal so the same waypoint stays selected. Nested types carry wind
 * samples, drawable route lines and the state of one interactive waypoint edit.
 */
using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo
{
	/// <summary>
	/// Add, Insert, Remove, RemoveAt, Clear, IndexOf and the indexer hide the List&lt;Waypoint&gt;
	/// members rather than override them, so code holding this object as a List&lt;Waypoint&gt;
	/// calls the base versions and skips selection shifting, landing defaults and route
	/// recalculation.
	/// </summary>
	public class WaypointList : List<Waypoint>
	{
		/// <summary>
		/// The EditManager keeps a reference back to this list, so edits it starts go through this
		/// list's Insert and selection logic.
		/// </summary>
		public WaypointList(FlightPlan owner)
		{
			Plan = owner;
			Edited = new EditManager(this);
		}

		/* fields */
		public Time RelativeTakeOffTime;

		/// <summary>
		/// Forces wind analysis on the next full calculation even when NeedsWindAnalysis finds no
		/// change; RecalculateRoute clears it, together with AllowOptimization, after each pass.
		/// </summary>
		public bool DoFullAnalysisNextTime;
		public bool AllowOptimization;
		public Waypoint FinalWaypointToAnalyzeNextTime;
		/// <summary>
		/// When set, RemoveUnnecessaryTargetAltitudes returns false at once and leaves every target
		/// altitude in place.
		/// </summary>
		public bool DisableRemovalOfUnnecessaryTargetAltitudes;

		/// <summary>
		/// Only when true does clearing IsLoadingInProgress trigger a route update.
		/// </summary>
		public bool IsRealPlan = true;

		/// <summary>
		/// The waypoint RemoveAt is currently taking out; a nested RemoveAt for that same waypoint
		/// returns at once instead of repeating the unassign steps.
		/// </summary>
		private Waypoint m_RemovingWaypoint;
		/// <summary>
		/// Set by every LinkWaypoints pass and cleared only when _RemoveTakeOffEndPoints strips
		/// procedural points, so turn points are computed once after each such strip rather than on
		/// every relink.
		/// </summary>
		private bool m_TurnPointsInserted;
		/// <summary>
		/// Application time before which segment updates run in deferred mode; DeferUpdate sets it
		/// two seconds ahead and AllowUpdate resets it to zero.
		/// </summary>
		private Time m_DeferredUntil;
		/// <summary>
		/// Snapshot written by StoreAnalysisState and compared by NeedsWindAnalysis: the waypoint
		/// locations in order, take-off end points excluded, together with the take-off time on the
		/// next line.
		/// </summary>
		private List<Coordinate> m_AnalyzedLocations = new List<Coordinate>();
		private Time m_AnalyzedTakeOffTime = Time.Zero;
		/// <summary>
		/// Waypoints already returned by FindClosestWaypoint that are still near the probe;
		/// together with lastCachedWaypoint they let repeated probes step through waypoints at the
		/// same spot.
		/// </summary>
		private List<Waypoint> persistentWaypoints = new List<Waypoint>();
		private Waypoint lastCachedWaypoint;

		#region flags/properties

		/* IsLoadingInProgress */
		private bool m_IsLoadingInProgress;
		/// <summary>
		/// Clearing the flag triggers one UpdateRouteData for the whole load, unless the plan is
		/// still processing instructions or this is not a real plan. While the flag is set,
		/// ApplyLandingDefaults does nothing, so added waypoints get neither landing defaults nor a
		/// recalculation per item.
		/// </summary>
		public bool IsLoadingInProgress
		{
			get => m_IsLoadingInProgress;
			set
			{
				m_IsLoadingInProgress = value;
				if (!IsLoadingInProgress)
				{
					if (!Plan.IsProcessingInstructions)
					{
						if (IsRealPlan)
							UpdateRouteData();
					}
				}
			}
		}

		/* EditedWaypoint */
		public EditManager Edited { get; private set; }

		/* Winds */
		public List<WindSample> Winds = new List<WindSample>();

		/* Plan */
		public FlightPlan Plan { get; private set; }

		/* SelectedWaypointFocused */
		public static event Action<WaypointList>
			SelectedWaypointFocusChanged;

		bool m_IsSelectedWaypointFocused;
		/// <summary>
		/// The static event fires only on an actual change and for every list instance, so handlers
		/// use the list passed to them to tell which route changed.
		/// </summary>
		public bool IsSelectedWaypointFocused
		{
			get => m_IsSelectedWaypointFocused;
			set
			{
				if (m_IsSelectedWaypointFocused == value) return;

				m_IsSelectedWaypointFocused = value;
				if (SelectedWaypointFocusChanged != null)
					SelectedWaypointFocusChanged(this);
			}
		}

		/* CurrentFlightPlanRoute */
		public static WaypointList CurrentFlightPlanRoute;

		/* SelectedIndex */
		private int m_SelectedIndex;

		/// <summary>
		/// Static: raised by RecalculateRoute of every list, including lists that are not a plan's
		/// main Route.
		/// </summary>
		public static event Action<WaypointList>
		RouteUpdated;

		/* SelectedIndex */
		public int SelectedIndex
		{
			get => m_SelectedIndex;
			set => SetSelectedIndex(value, true);
		}

		/// <summary>
		/// The value is clamped to -1..Count-1. With five waypoints, 9 becomes 4 and -7 becomes -1,
		/// and on an empty list any value becomes -1. Focus is kept only when a waypoint is
		/// actually selected. SelectedIndexChanged fires only when the clamped index differs from
		/// the old one. An exception from a handler is logged rather than rethrown, so the new
		/// index stays set.
		/// </summary>
		public void SetSelectedIndex(int selectedIndex, bool isFocused)
		{
			int original = m_SelectedIndex;

			selectedIndex = MathUtil.Clamp(selectedIndex, -1, Count - 1);
			m_SelectedIndex = selectedIndex;

			IsSelectedWaypointFocused = isFocused
									 && SelectedWaypoint != null;

			if (m_SelectedIndex != original
			 && SelectedIndexChanged != null)
			{
				try
				{
					SelectedIndexChanged(this);
				}
				catch (Exception e)
				{
					Log.Error("Selected index changed failed.", m_SelectedIndex, e);
				}
			}
		}

		public event Action<WaypointList>
			SelectedIndexChanged;

		public void RaiseWaypointClicked(Waypoint waypoint)
		{

			if (WaypointClicked != null)
				WaypointClicked(this, waypoint);
		}

		public event Action<WaypointList, Waypoint>
			WaypointClicked;

		/// <summary>
		/// The list indexer returns null for an index out of range, so a bad fromIndex raises
		/// nothing.
		/// </summary>
		public void RaiseRouteLineClicked(int fromIndex)
		{

			Waypoint fromWp = this[fromIndex];
			if (fromWp != null)
			{
				if (RouteLineClicked != null)
					RouteLineClicked(this, fromWp);
			}
		}

		public event Action<WaypointList, Waypoint>
			RouteLineClicked;

		/// <summary>
		/// The getter returns null when the index is outside the list. The setter looks the
		/// waypoint up with IndexOf, so a waypoint not in the list clears the selection to -1.
		/// </summary>
		public Waypoint SelectedWaypoint
		{
			get
			{
				if (m_SelectedIndex < 0) return null;
				if (m_SelectedIndex >= Count) return null;

				return this[m_SelectedIndex];
			}
			set => SelectedIndex = value == null ? -1 : IndexOf(value);
		}

		#endregion //flags/properties

		/// <summary>
		/// Returns the waypoint's own target altitude when it is valid. Otherwise it returns the
		/// target altitude of the waypoint it inherits from, searching earlier waypoints first and
		/// then later ones. It returns Altitude.Null when neither search finds one.
		/// </summary>
		public Altitude GetActualWaypointAltitude(Waypoint waypoint)
		{
			if (waypoint == null) return Altitude.Null;

			Altitude target = waypoint.TargetAltitude;
			if (target.IsValid) return waypoint.TargetAltitude;

			Waypoint value = GetInheritedWaypointAltitude(waypoint, true);
			if (value == null) return Altitude.Null;

			return value.TargetAltitude;
		}

		/// <summary>
		/// Waypoint.Index is 1-based (see SetCorrectIndices), so this[Index - 1] is the waypoint's
		/// own slot and the backward search starts at Index - 2. For a waypoint at list position 3,
		/// Index is 4 and the search visits positions 2, 1 and 0. A waypoint whose Index is 1 or
		/// less inherits nothing.
		/// </summary>
		public Waypoint GetInheritedWaypointAltitude
			( Waypoint waypoint, bool checkBothDirections )
		{
			if ( waypoint == null )  return null;
			if ( waypoint.Index <= 0 )  return null;

			// A stale Index is detected when the slot holds a different waypoint that also differs
			// in location, dynamic-location flag or short name. The list is then renumbered, and
			// the searches below read waypoint.Index as it stands after renumbering.
			if ( this[waypoint.Index - 1] != waypoint )
			{
				Waypoint sameIndex = this[waypoint.Index - 1];
				if ( sameIndex == null
				  || sameIndex.Location != waypoint.Location
				  || sameIndex.HasDynamicLocation != waypoint.HasDynamicLocation
				  || waypoint.ObjectShortName != sameIndex.ObjectShortName )
				{
					Log.Warn( StringTable.Lookup(16376),
							  waypoint.ObjectShortName,
							  this[waypoint.Index - 1],
							  waypoint.Index );
					SetCorrectIndices();
				}
			}

			// The backward scan runs nearest first. A candidate with a valid altitude is skipped
			// when the target is an airport landing and the candidate belongs to some other
			// procedure that is not a departure. Procedural runways never supply an altitude. A
			// take-off location without an altitude ends the scan and is returned itself, so
			// altitudes do not carry over from before a take-off.
			ArincDB.ILoadedProcedure owner = waypoint.ProcedureOwner;

			//First, see if any previous waypoint has a valid target altitude
			for ( int i = waypoint.Index - 2;  i >= 0;  i-- )
			{
				Waypoint wp = this[i];
				if ( wp == null )  return null;
				Altitude alt = wp.TargetAltitude;
				if ( alt.IsValid )
				{
					ArincDB.ILoadedProcedure proc = wp.ProcedureOwner;
					if ( waypoint.IsAirportLanding
					  && proc != null
					  && proc.PlateType != Charts.Type.Departure
					  && proc != owner )
					{
						continue;
					}

					if ( !wp.IsProceduralRunway )
					{
						return wp;
					}
				}
				else
				{
					if ( wp.IsTakeOffLocation )
					{
						return wp;
					}
				}
			}

			// Of the callers here, only GetActualWaypointAltitude asks for both directions. The
			// forward scan starts at Index, the position right after the waypoint, and reads the
			// explicitly set _TargetAltitudeSet rather than TargetAltitude.
			if ( !checkBothDirections )  return null;

			//If unsuccessful there, see if any downstream waypoint has a valid target alt
			for ( int i = waypoint.Index;  i < Count;  i++ )
			{
				Waypoint dependency = this[i];
				if ( dependency == null )  return null;
				Altitude alt = dependency._TargetAltitudeSet;
				if ( alt.IsValid )
				{
					return dependency;
				}
			}

			return null;
		}

		/// <summary>
		/// Scans from Index, which in 1-based numbering is the list position after the waypoint,
		/// for the first later waypoint whose altitude was explicitly set. A waypoint whose Index
		/// is 1 or less returns null.
		/// </summary>
		public Waypoint GetNextChangeInAltitude( Waypoint waypoint )
		{
			if ( waypoint == null )  return null;
			if ( waypoint.Index <= 0 )  return null;

			for ( int i = waypoint.Index;  i < Count;  i++ )
			{
				Waypoint dependency = this[i];
				if ( dependency._TargetAltitudeSet.IsValid ) return dependency;
			}

			return null;
		}

		public Waypoint FirstWaypoint
		{
			get { return  Count > 0
						? this[0]
						: null;
			}
		}

		public Waypoint LastWaypoint
		{
			get { return  Count > 0
						? this[Count-1]
						: null;
			}
		}

		/// <summary>
		/// True when no waypoint after the first has an explicitly set altitude, pseudo waypoints
		/// excepted; the first waypoint's own altitude does not count. Reverse combines this with
		/// AreAllAltitudesNull to decide whether altitudes must be re-established.
		/// </summary>
		public bool IsSimpleAltitudeMode()
		{
			for ( int i = 1;  i < Count;  i++ )
			{
				Waypoint wp = this[i];
				if ( wp._TargetAltitudeSet.IsValid )
				{
					if ( wp.IsPseudoWaypoint )  continue;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks _TargetAltitudeSet on every waypoint, the first one included; an empty list
		/// counts as all null.
		/// </summary>
		public bool AreAllAltitudesNull()
		{
			foreach (Waypoint wp in this)
			{
				if (wp._TargetAltitudeSet.IsValid)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Without forced, waypoints whose altitude comes from a procedure path element keep that
		/// altitude.
		/// </summary>
		public void SetAllUniformAltitude( Altitude altitude, bool forced )
		{
			foreach (Waypoint wp in this)
			{
				if (   !forced
					&& (wp.IsTargetAltitudeSpecifiedByPathElement)) continue;

				wp.TargetAltitude = altitude;
			}
		}

		/// <summary>
		/// Runs a full recalculation that also strips generated procedural points, then sends the
		/// change notification. For the active plan the line styles are refreshed after the route
		/// has been rebuilt.
		/// </summary>
		public void UpdateRouteData()
		{
			RefreshRoute(true);

			if (AppState.ActiveFlightPlan == Plan)
				AppState.ActiveFlightPlan.UpdateLineStyles();
		}

		/// <summary>
		/// Position 0 gets Index 1. GetInheritedWaypointAltitude and turn-point insertion rely on
		/// Index - 1 being the waypoint's own position, so this runs after every change that shifts
		/// positions.
		/// </summary>
		public void SetCorrectIndices()
		{
			for (int i = 0;  i < Count;  i++)
			{
				this[i].Index = i + 1;
			}
		}

		/// <summary>
		/// Always strips procedural points. Passing false as fullUpdate limits CalculateRouteData
		/// to relinking and refreshing route lines, with no segments, winds or timing.
		/// </summary>
		internal void RefreshRoute(bool fullUpdate)
		{
			RefreshRouteAndNotify(fullUpdate, true);
		}

		/// <summary>
		/// Recalculation comes first, so the plan that is shared and notified already carries the
		/// new route data.
		/// </summary>
		internal void RefreshRouteAndNotify(bool fullUpdate, bool removeProceduralPoints)
		{
			RecalculateRoute(fullUpdate, removeProceduralPoints);
			NotifyRouteChanged();
		}

		/// <summary>
		/// Recalculates the route on the next tick, so the edits made in this pass are taken in
		/// one recalculation.
		/// </summary>
		internal void RecalculateLater(bool fullUpdate)
		{
			// Unlike RefreshRoute, this keeps procedural points (removeProceduralPoints is false)
			// and sends no route-changed notification to the plan.
			Platform.Instance.ExecuteOnNextTick(() => RecalculateRoute(fullUpdate, false));
		}

		/// <summary>
		/// An empty list is left untouched and raises no event. Indices are corrected before end
		/// points are stripped, and stripping happens before CalculateRouteData, so LinkWaypoints
		/// never sees stale take-off end points. The first waypoint never keeps the direct-to
		/// insertion flag.
		/// </summary>
		internal void RecalculateRoute(bool fullUpdate, bool removeProceduralPoints)
		{
			if (Count == 0)  return;

			SetCorrectIndices();

			_RemoveTakeOffEndPoints(removeProceduralPoints);

			if (Count > 0 && this[0].IsDirectToInsertion)
				this[0].IsDirectToInsertion = false;

			CalculateRouteData(fullUpdate, true, false);

			UpdateFixesInRoute();

			DoFullAnalysisNextTime = false;
			AllowOptimization = false;

			if (RouteUpdated != null)
				RouteUpdated(this);
		}

		/// <summary>
		/// The plan is shared to other devices only when it is the active plan and no share is
		/// already in progress. OnRouteChanged fires only when this list is the plan's Route, so
		/// other lists owned by the same plan do not raise it.
		/// </summary>
		private void NotifyRouteChanged()
		{
			SetCorrectIndices();

			FlightPlan plan = Plan;
			if (plan == null)  return;

			if (plan == AppState.ActiveFlightPlan
			 && !FlightPlan.IsSharingToOtherDevicesNow)
			{
				DataSharing.Instance.ShareFlightPlan(plan, false);
			}

			if (this == plan.Route)
				plan.OnRouteChanged();
		}

		/// <summary>
		/// During procedure loading nothing is notified. Neighbours that are generated take-off end
		/// points are stepped over, so airway owners see the real adjacent waypoints, and at either
		/// end of the list the indexer yields null, so that side is skipped. The previous
		/// neighbour's airway hears of the insertion only when its short name is under six
		/// characters and differs from the new one. Its answer, or the new waypoint being on a
		/// different airway, sets the flag passed to the next neighbour's airway.
		/// </summary>
		public void OnWaypointInserted( Waypoint newWaypoint, int newIndex )
		{
			if ( Plan != null
			  && Plan.IsLoadingProcedureNow )
			{
				return;
			}

			Waypoint previous = this[newIndex-1];
			if ( previous != null
			  && previous.IsTakeOffEndPoint )
			{
				previous = previous.PreviousWaypoint;
			}
			Waypoint next = this[newIndex+1];
			if ( next != null
			  && next.IsTakeOffEndPoint )
			{
				next = next.NextWaypoint;
			}

			bool include = false;
			if (previous != null)
			{
				if (previous.AirwayOwner != null
					&& previous.ObjectShortName.Length < 6
				   )
				{
					bool different = newWaypoint.AirwayOwner != null
								  && newWaypoint.AirwayOwner != previous.AirwayOwner;
					if (previous.ObjectShortName != newWaypoint.ObjectShortName)
					{
						include = previous.AirwayOwner.OnInsertAdjacentWaypoint(newWaypoint, different);
					}
				}
			}

			if (next != null
			 && next.AirwayOwner != null)
			{
				bool different = newWaypoint.AirwayOwner != null
							  && newWaypoint.AirwayOwner != next.AirwayOwner;
				next.AirwayOwner.OnInsertAdjacentWaypoint( newWaypoint, include || different );
			}
		}

		/// <summary>
		/// Landing defaults are applied before airway owners are notified, and both use Count - 1,
		/// the slot just filled.
		/// </summary>
		public void Add(Waypoint waypoint)
		{
			base.Add(waypoint);
			ApplyLandingDefaults(waypoint, Count - 1);
			OnWaypointInserted(waypoint, Count - 1);
		}

		/// <summary>
		/// A given reference may appear only once. A second Insert of the same waypoint is logged
		/// and ignored, leaving the list and the selection unchanged.
		/// </summary>
		public void Insert(int index, Waypoint waypoint)
		{
			foreach (Waypoint wp in this)
			{
				if (wp == waypoint)
				{
					Log.Error("Called Insert() on a list already containing this thing you are adding!",
						index, waypoint,
						base.IndexOf(waypoint));
					return;
				}
			}

			InsertWaypointAt(index, waypoint);
			ApplyLandingDefaults(waypoint, index);
			OnWaypointInserted(waypoint, index);
		}

		/// <summary>
		/// Keeps the selection on the same waypoint without raising SelectedIndexChanged: with
		/// index 2 selected, inserting at 1 or at 2 moves the selection to 3. Generated turn points
		/// are inserted through this method directly, so they get no landing defaults and no airway
		/// notification.
		/// </summary>
		internal void InsertWaypointAt(int index, Waypoint waypoint)
		{
			base.Insert(index, waypoint);
			if (index <= SelectedIndex)
				m_SelectedIndex++;
		}

		/// <summary>
		/// A landable waypoint appended as the last of at least two becomes a landing
		/// (IsTakeOffLocation) and is marked as defaulted. The previous last waypoint loses its
		/// landing only if that landing was itself defaulted, and the first waypoint is never
		/// unmarked. The route is recalculated for every insert made outside of loading.
		/// </summary>
		private void ApplyLandingDefaults(Waypoint waypoint, int index)
		{
			if (IsLoadingInProgress)  return;

			if (   waypoint.CanLandHere
				&& index == Count - 1
				&& Count >= 2)
			{
				waypoint.IsTakeOffLocation = true;
				waypoint.WasLandingDefaulted = true;

				if (index > 1)
				{
					Waypoint prev = this[index - 1];
					if (   prev.IsTakeOffLocation
						&& prev.WasLandingDefaulted)
					{
						prev.IsTakeOffLocation = false;
					}
				}
			}

			UpdateRouteData();
		}

		/* List indexing */
		public new Waypoint this[int index]
		{
			// Reads outside the list return null instead of throwing; the neighbour lookups in
			// this class rely on that at both ends of the list.
			get
			{
				if (index < 0 || index >= Count)
					return null;

				return base[index];
			}
			// Assigning through this indexer does not change the list; it only logs an error.
			set
			{
				Log.Error("Indexer broken, dude...", index, value);
			}
		}

		/* Overriden problem methods */
		public void Clear()
		{
			// Unlike RemoveAt, no procedure or airway bookkeeping runs. Recalculation returns
			// early on the now empty list, but the plan is still notified and shared.
			base.Clear();
			UpdateRouteData();
		}

		/// <summary>
		/// Removes by IndexOf lookup with no selection adjustment, procedure unassigning or
		/// recalculation; LinkWaypoints uses it in the middle of a pass. A waypoint that is not
		/// found is only logged.
		/// </summary>
		public void BaseRemove(Waypoint wp)
		{
			int index = IndexOf(wp);

			if (index >= 0 && index < Count)
			{
				base.RemoveAt(index);
				return;
			}

			Log.Warn("Call to BaseRemove for a waypoint not int the List!",
					  index,
					  Count,
					  wp);
		}

		/// <summary>
		/// Goes through RemoveAt, so the full bookkeeping and recalculation apply; a waypoint not
		/// in the list is ignored.
		/// </summary>
		public void Remove(Waypoint waypoint)
		{
			int index = IndexOf(waypoint);
			if (index >= 0)
			{
				RemoveAt(index);
			}
		}

		/// <summary>
		/// Matches by IdNumber or equality rather than by reference; see FindIndexOf for how ties
		/// between equal entries are resolved.
		/// </summary>
		public int IndexOf(Waypoint waypoint)
		{
			return FindIndexOf(waypoint, this, false);
		}

		public int IndexOfEquivalent(Waypoint waypoint)
		{
			return FindIndexOf(waypoint, this, true);
		}

		/// <summary>
		/// An IdNumber match returns at once. Otherwise, equal entries (or equivalent ones when
		/// acceptEquivalent is set) are noted: one whose Index also matches the probe wins, or else
		/// the last one found. With equal entries at positions 1 and 4 and a probe whose Index is
		/// 2, position 1 is returned; if no Index matches, position 4 is. A null probe gives -1.
		/// </summary>
		public static int FindIndexOf( Waypoint waypoint,
									   List<Waypoint> list,
									   bool acceptEquivalent )
		{
			if (waypoint == null)  return -1;

			int i = 0;
			int equivalent = -1;
			int match = -1;
			foreach (Waypoint wp in list)
			{
				if (wp.IdNumber == waypoint.IdNumber)
				{
					return i;
				}

				if (   wp.Equals(waypoint)
					|| (acceptEquivalent && wp.IsEquivalent(waypoint)))
				{
					equivalent = i;
					if (wp.Index == waypoint.Index)
						match = i;
				}

				i++;
			}

			if (match >= 0)  return match;

			if (equivalent >= 0)  return equivalent;

			return -1;
		}

		/// <summary>
		/// Indices at or past Count are ignored. Removing at or before the selection decrements it
		/// silently: removing the selected entry at 3 selects 2, and removing entry 0 while it is
		/// selected leaves -1.
		/// </summary>
		public void BaseRemoveAt(int index)
		{
			if (index >= Count)  return;

			base.RemoveAt(index);
			if (index <= SelectedIndex)
				m_SelectedIndex--;
		}

		/// <summary>
		/// The indexer gives null for a bad index. With no removal in progress, that null equals
		/// m_RemovingWaypoint, so the call returns without effect.
		/// </summary>
		public void RemoveAt(int index)
		{
			Waypoint wp = this[index];

			if (wp == m_RemovingWaypoint)  return;

			m_RemovingWaypoint = wp;

			// Unassigning procedures can move waypoints, so the list is renumbered and the
			// waypoint's position is looked up again.
			if (wp.HasAssociatedAirport)
			{
				FlightPlan.UnAssignProcedures(wp);
				SetCorrectIndices();
				index = IndexOf(wp);
			}

			// Removing the last waypoint also unassigns the procedure that owns the waypoint
			// before it, after which the position is found again.
			if (wp == LastWaypoint)
			{
				if (   wp.PreviousWaypoint != null
					&& wp.PreviousWaypoint.ProcedureOwner != null)
				{
					wp.PreviousWaypoint.ProcedureOwner.UnAssign( "", false );
					SetCorrectIndices();
					index = IndexOf(wp);
				}
			}

			// The selection is captured before BaseRemoveAt shifts it. The adjustment at the end
			// works from this captured value through the public setter, which also refreshes
			// focus.
			int selected = SelectedIndex;
			if (index >= 0)  BaseRemoveAt(index);

			m_RemovingWaypoint = null;

			// A procedure left with no waypoints, or with only the waypoint just removed, is
			// unassigned with a logged reason.
			ArincDB.ILoadedProcedure path2 = wp.ProcedureOwner;
			if (   path2 != null
				&& (  path2.Waypoints.Count == 0
					|| (  path2.Waypoints.Count == 1
						&& path2.Waypoints[0] == wp)))
			{
				wp.ProcedureOwner.UnAssign(
					"Incomplete procedure detected when removing waypoint.", false);
			}

			// If the removed waypoint was an airway's first or last waypoint, that boundary moves
			// to the removed waypoint's next or previous real waypoint.
			if (wp.AirwayOwner != null)
			{
				if (wp == wp.AirwayOwner.FirstWaypoint)
				{
					wp.AirwayOwner.FirstWaypoint = wp.NextRealWaypoint;
				}
				if (wp == wp.AirwayOwner.LastWaypoint)
				{
					wp.AirwayOwner.LastWaypoint = wp.PreviousRealWaypoint;
				}
			}

			// Recalculation runs before the selection is adjusted, so SelectedIndexChanged
			// handlers see the updated route.
			UpdateRouteData();

			if (selected == index)
				SelectedIndex = -1;
			else if (selected > index)
				SelectedIndex = selected - 1;
		}

		/// <summary>
		/// The altitude mode is sampled before anything is stripped. The route is then reduced to
		/// its plain waypoints before the order flips: generated end points and procedural points
		/// are removed, procedures are unloaded, direct-to insertions are dropped, and every target
		/// altitude except the first waypoint's is cleared.
		/// </summary>
		public void Reverse()
		{
			bool alt = !AreAllAltitudesNull();
			bool simple = IsSimpleAltitudeMode();

			Waypoint wp = SelectedWaypoint;
			_RemoveTakeOffEndPoints();

			Plan.UnloadProcedures(false);
			// The loop runs backwards so removals do not shift entries it has not yet visited.
			for (int i = Count - 1; i >= 0; i--)
			{
				if (this[i].IsDirectToInsertion)
					BaseRemoveAt(i);
			}
			UpdateRouteData();

			if (Count > 0)
			{
				for (int i = Count - 1;  i >= 1;  i--)
				{
					this[i].TargetAltitude = Altitude.Null;
				}
			}

			Plan.UnloadProcedures(true);
			base.Reverse();

			// Each airway's first and last waypoints are swapped when its run is met in the
			// reversed order; isAnyWaypointInAnAirway records whether any airway was present.
			ArincDB.Airway currentAirway = null;
			bool isAnyWaypointInAnAirway = false;
			foreach (Waypoint waypoint in this)
			{
				//Skip waypoints not part of an airway
				if (waypoint.AirwayOwner == null)  continue;
				//Process new airway
				if (waypoint.AirwayOwner != currentAirway)
				{
					isAnyWaypointInAnAirway = true;
					currentAirway = waypoint.AirwayOwner;
					Waypoint formerFirst = currentAirway.FirstWaypoint;
					currentAirway.FirstWaypoint = currentAirway.LastWaypoint;
					currentAirway.LastWaypoint = formerFirst;
				}
			}
			// The new last waypoint, if it has an associated airport, is made a landing.
			Waypoint last = LastWaypoint;
			if (last != null)
			{
				if (last.HasAssociatedAirport)
				{
					if (last.IsTakeOffLocation == false)
					{
						last.IsTakeOffLocation = true;
					}
				}
			}
			// Rebuild recalculates and reloads procedures for the new direction.
			// EnsureReasonableAltitude then runs only when airways were present, or when the route
			// had altitudes beyond the first waypoint. The selection is restored by waypoint
			// rather than by index, because positions have flipped.
			Rebuild();

			if ( isAnyWaypointInAnAirway || (alt && !simple) )
				Plan.EnsureReasonableAltitude(false);
			SelectedWaypoint = wp;
		}

		/// <summary>
		/// Runs up to three recalculations: one first, another if removing redundant altitudes
		/// changed the list, and another if procedures were reloaded.
		/// </summary>
		public void Rebuild()
		{
			UpdateRouteData();

			if (RemoveUnnecessaryTargetAltitudes(true))
				UpdateRouteData();

			if (Plan.ReloadProcedures())
				UpdateRouteData();
		}

		/// <summary>
		/// Pseudo waypoints are skipped. Results come back nearest first, keyed by distance in
		/// feet, and a tie takes the next free key, so two waypoints 1200 ft away get keys 1200 and
		/// 1201. A waypoint that appears twice in the list is returned once.
		/// </summary>
		public List<Waypoint> FindWaypoints(Coordinate searchLoc, Distance distance)
		{
			SortedList<int, Waypoint> list = new SortedList<int, Waypoint>();

			foreach (Waypoint wp in this)
			{
				if (wp.IsPseudoWaypoint) continue;

				Distance horsDist = Distance.BetweenCoords(searchLoc, wp.Location);
				if (horsDist > distance) continue;

				if (list.ContainsValue(wp)) continue;

				int val = horsDist.Feet;
				while (list.ContainsKey(val)) val++;
				list.Add(val, wp);
			}
			return new List<Waypoint>(list.Values);
		}

		/// <summary>
		/// The outputs start inverted (min at the highest altitude, max at the lowest) and stay
		/// that way, with a false result, when no altitude is set. Both target and expected
		/// altitudes widen the range.
		/// </summary>
		public bool FindAltitudeExtents(out Altitude minAltitude, out Altitude maxAltitude)
		{
			minAltitude = Altitude.MaximumAltitude;
			maxAltitude = Altitude.MinimumAltitude;

			if (AreAllAltitudesNull()) return false;

			foreach (Waypoint wp in this)
			{
				Altitude alt = wp.TargetAltitude;
				if (alt.IsValid)
				{
					if (alt > maxAltitude)
						maxAltitude = alt;
					if (alt < minAltitude)
						minAltitude = alt;
				}

				alt = wp.ExpectedAltitude;
				if (alt.IsValid)
				{
					if (alt > maxAltitude)
						maxAltitude = alt;
					if (alt < minAltitude)
						minAltitude = alt;
				}
			}

			return true;
		}

		/// <summary>
		/// Scans the ground elevation of every route sub-segment. It always returns true, so when
		/// there is no valid sample the caller receives the inverted start values, with min above
		/// max.
		/// </summary>
		public bool FindGroundElevationExtents(out Altitude minElevation, out Altitude maxElevation)
		{
			minElevation = Altitude.MaximumAltitude;
			maxElevation = Altitude.MinimumAltitude;

			foreach (Waypoint wp in this)
			{
				Waypoint.RouteSubSegment[] subs = wp.RouteSubSegments;
				if (subs == null) continue;

				for (int i = 0; i < subs.Length; i++)
				{
					Altitude alt = subs[i].GroundElevation;

					if (alt.IsValid)
					{
						if (alt._Feet > maxElevation._Feet) maxElevation = alt;
						if (alt._Feet < minElevation._Feet) minElevation = alt;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the nearest waypoint within maxDistance, skipping non-procedural pseudo
		/// waypoints, and remembers its picks so repeated probes step through waypoints at one
		/// spot. A pick found in persistentWaypoints gives way to any closer candidate, or to an
		/// equally close one when the pick is lastCachedWaypoint. A pick not in that list gives way
		/// only to candidates that are also not in it. With A and B at one spot, calls return A, B,
		/// A, B. Picking a remembered waypoint clears the memory; otherwise, remembered entries no
		/// longer nearby are dropped.
		/// </summary>
		public Waypoint FindClosestWaypoint(Coordinate location, Distance maxDistance)
		{
			Distance closestDistance = Distance.MaxValue;
			Waypoint foundWaypoint = null;

			bool pickedPersistent = true;
			List<Waypoint> nearbyWaypoints = new List<Waypoint>();
			foreach (Waypoint waypoint in this)
			{
				if (waypoint.IsNonProceduralPseudoWaypoint) continue;

				Distance distance = Distance.BetweenCoords(location, waypoint.Location);

				if (distance > maxDistance) continue;

				nearbyWaypoints.Add(waypoint);
				if (distance > closestDistance) continue;
				if (distance < closestDistance
				 || foundWaypoint == lastCachedWaypoint)
				{
					bool isPersistent = persistentWaypoints.Contains(waypoint);
					if (pickedPersistent || !isPersistent)
					{
						closestDistance = distance;
						foundWaypoint = waypoint;
						pickedPersistent = isPersistent;
					}
				}
			}

			if (persistentWaypoints.Contains(foundWaypoint))
			{
				persistentWaypoints.Clear();
			}
			else
			{
				for (int i = persistentWaypoints.Count - 1; i >= 0; i--)
				{
					Waypoint persistent = persistentWaypoints[i];
					if (!nearbyWaypoints.Contains(persistent))
					{
						persistentWaypoints.RemoveAt(i);
					}
				}
			}

			if (foundWaypoint != null)
			{
				lastCachedWaypoint = foundWaypoint;
				persistentWaypoints.Add(foundWaypoint);
			}

			return foundWaypoint;
		}

		/// <summary>
		/// Lazily yields the segments of every waypoint except the last. Waypoints without segments
		/// are skipped, and a list of fewer than two waypoints yields nothing.
		/// </summary>
		public IEnumerable<Waypoint.RouteSegment> GetSegments()
		{
			if (Count < 2) yield break;

			for (int i = 0; i < Count - 1; i++)
			{
				Waypoint wp = this[i];
				if (wp == null || wp.RouteSegments == null) continue;

				foreach (Waypoint.RouteSegment segment in wp.RouteSegments)
					yield return segment;
			}
		}

		/// <summary>
		/// Same walk as GetSegments, yielding route lines; waypoints with no lines are skipped.
		/// </summary>
		public IEnumerable<RouteLine> GetRouteLines()
		{
			if (Count < 2) yield break;

			for (int i = 0; i < Count - 1; i++)
			{
				Waypoint wp = this[i];
				if (wp.RouteLines == null || wp.RouteLines.Count <= 0) continue;

				foreach (RouteLine line in wp.RouteLines)
					yield return line;
			}
		}

		/// <summary>
		/// This form also strips turn end points and procedural insertions.
		/// </summary>
		public void _RemoveTakeOffEndPoints()
		{
			_RemoveTakeOffEndPoints(true);
		}

		/// <summary>
		/// Walks backwards so BaseRemoveAt does not shift unvisited entries. Every waypoint loses
		/// its departure altitude. A take-off location detaches its end point, first taking back
		/// the end point's target altitude when its own target equals its ground elevation.
		/// Generated end points are always removed. Turn end points and procedural insertions are
		/// removed only when removeProceduralPoints is true, which also re-enables turn calculation
		/// in LinkWaypoints. Removed waypoints get Index -1, and the rest are renumbered.
		/// </summary>
		public void _RemoveTakeOffEndPoints(bool removeProceduralPoints)
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				Waypoint wp = this[i];
				wp.DepartureAltitude = Altitude.Null;

				if (wp.TakeOffEndPoint != null)
				{
					if (wp.TargetAltitude == wp.GroundElevation)
						wp.TargetAltitude = wp.TakeOffEndPoint.TargetAltitude;
					wp.TakeOffEndPoint = null;
				}

				if (!wp.IsTakeOffEndPoint)
				{
					if (!removeProceduralPoints) continue;
					if (!wp.IsTurnEndPoint && !wp.IsProceduralInsertion) continue;
				}

				BaseRemoveAt(i);
				wp.Index = -1;
			}

			SetCorrectIndices();

			if (removeProceduralPoints)
				m_TurnPointsInserted = false;
		}

		/// <summary>
		/// Works in two passes. The first corrects airway boundaries and drops redundant junction
		/// waypoints. The second wires the neighbour links, 1-based Index, UserIndex (pseudo
		/// waypoints get -1, the rest count from 1), take-off and fuel-stop references and leg
		/// distances, inserting turn points when allowed. A repeat pass neither inserts turns nor
		/// invalidates dynamic locations. TotalDistance set here is replaced by UpdateTotalDistance
		/// after a full calculation.
		/// </summary>
		private void LinkWaypoints(bool isRepeatPass)
		{
			AircraftProfile profile = AircraftProfile.Current;
			Distance totalDistance = Distance.Zero;
			Distance distanceSinceTakeOff = Distance.Zero;
			Altitude referenceAltitude = Altitude.Zero;
			bool calculateTurns = !isRepeatPass && !m_TurnPointsInserted;
			m_TurnPointsInserted = true;

			//Fix up airway start and end points
			ArincDB.Airway currentAirway = null;
			Waypoint previous = null;
			ArincDB.Airway lastAirway = null;
			ArincDB.Airway formerAirway = null;
			// When the airway changes, the run just ended gets previous as its last waypoint.
			// Entering a new run sets the airway's first waypoint to wp, unless it already has one
			// and is the most recent airway seen. A run whose airway has the same encoded ID as
			// the run just left is merged into it: the earlier airway takes over its last waypoint
			// and becomes wp's path owner.
			for (int i = 0; i < Count; i++)
			{
				Waypoint wp = this[i];
				if (currentAirway != null && wp.AirwayOwner != currentAirway)
					currentAirway.LastWaypoint = previous;

				if (wp.AirwayOwner != null)
				{
					if (wp.AirwayOwner != currentAirway)
					{
						if (   wp.AirwayOwner.FirstWaypoint != wp
							&& (   wp.AirwayOwner.FirstWaypoint == null
								|| wp.AirwayOwner != lastAirway))
						{
							wp.AirwayOwner.FirstWaypoint = wp;
						}

						if (   currentAirway != null
							&& currentAirway.ID.EncodedValue == wp.AirwayOwner.ID.EncodedValue)
						{
							currentAirway.LastWaypoint = wp.AirwayOwner.LastWaypoint;
							wp.PathOwner = currentAirway;
						}
						else if (wp.AirwayOwner.FirstWaypoint == null)
						{
							wp.AirwayOwner.FirstWaypoint = wp;
						}
					}
					else if (previous != null && previous.Location == wp.Location)
					{
						//Same point twice in a row on one airway
						BaseRemoveAt(i);
						// Stepping i back stops the loop from skipping the entry that moved into
						// this slot; previous stays the earlier of the two duplicates.
						i--;
						continue;
					}
				}

				previous = wp;
				if (currentAirway != null && currentAirway != lastAirway)
					lastAirway = currentAirway;

				// When the run changes and the run that just ended is a single waypoint whose
				// short name matches the last waypoint of the airway before it, that lone waypoint
				// is removed as a duplicate junction, provided wp is not the last waypoint and the
				// entry after wp is not on that airway.
				if (currentAirway != wp.AirwayOwner)
				{
					if (   formerAirway != null
						&& currentAirway != null
						&& formerAirway.LastWaypoint.ObjectShortName == currentAirway.FirstWaypoint.ObjectShortName
						&& currentAirway.FirstWaypoint == currentAirway.LastWaypoint
						&& wp != LastWaypoint
						&& this[i + 1].AirwayOwner != currentAirway)
					{
						BaseRemove(currentAirway.FirstWaypoint);
						i--;
					}
					formerAirway = currentAirway;
					currentAirway = wp.AirwayOwner;
				}
			}

			//Link the waypoints and accumulate distances
			int userIndex = 1;
			totalDistance = Distance.Zero;
			distanceSinceTakeOff = Distance.Zero;
			Waypoint previousTakeOff = null;
			// previousFuelStop starts at the first waypoint, so waypoints before any fuel-stop
			// landing count fuel from the start of the route.
			Waypoint previousFuelStop = Count > 0 ? this[0] : null;
			previous = null;
			for (int v = 0; v < Count; v++)
			{
				Waypoint wp = this[v];
				if (!isRepeatPass)
					wp.IsDynamicLocationValid = false;

				wp.PreviousTakeOffLocation = previousTakeOff;
				wp.PreviousFuelStop = previousFuelStop;

				// A take-off location restarts the since-take-off distance and sets the reference
				// altitude to its own ground elevation. It becomes the fuel-stop reference only
				// when it is also a fuel stop. PreviousTakeOffLocation is assigned before this, so
				// a take-off waypoint points to the take-off before it, not to itself.
				if (wp.IsTakeOffLocation)
				{
					previousTakeOff = wp;
					distanceSinceTakeOff = Distance.Zero;
					referenceAltitude = wp.GroundElevation;
					if (wp.IsFuelStop)
						previousFuelStop = wp;
				}

				// A procedural runway also restarts the distance, taking its procedure element's
				// default altitude as the reference.
				if (wp.IsProceduralRunway)
				{
					distanceSinceTakeOff = Distance.Zero;
					referenceAltitude = wp.ProcedureElement._DefaultAltitude;
				}

				wp.DepartureAltitude = Altitude.Null;
				wp.Index = v + 1;

				if (wp.IsPseudoWaypoint)
				{
					wp.UserIndex = -1;
				}
				else
				{
					wp.UserIndex = userIndex;
					userIndex++;
				}

				wp.PreviousWaypoint = previous;
				wp.NextWaypoint = null;

				if (previous != null)
				{
					previous.NextWaypoint = wp;

					// When a turn point is inserted right after previous (at previous's 1-based
					// Index), InsertTurnPoints leaves v one lower and continue skips previous =
					// wp. The next iteration therefore revisits this position, which now holds the
					// turn point, still linked from the same previous.
					if (   calculateTurns
						&& InsertTurnPoints(previous, wp, profile,
											distanceSinceTakeOff, referenceAltitude, ref v))
					{
						continue;
					}

					// Each leg is measured when its end waypoint is previous, after any turn point
					// for it has been inserted; the first waypoint has no leg. A leg ending at a
					// procedural runway counts toward the total but not toward the since-take-off
					// distance.
					if (previous.PreviousWaypoint != null)
					{
						UpdateLegDistance(previous);
						totalDistance += previous.DistanceFromPreviousWaypoint;
						if (!previous.IsProceduralRunway)
							distanceSinceTakeOff += previous.DistanceFromPreviousWaypoint;
					}
				}
				else
				{
					wp.PreviousWaypoint = null;
					wp.BearingFromPreviousWaypoint = null;
					wp.DistanceFromPreviousWaypoint = Distance.Zero;
				}

				previous = wp;
			}

			// The last waypoint is never previous inside the loop, so its leg is measured here.
			totalDistance += UpdateLegDistance(LastWaypoint);
			TotalDistance = totalDistance;
		}

		/// <summary>
		/// Returns true when it inserted at least one turn waypoint after previous and stepped
		/// index back so the caller revisits it. Only procedure legs get turns: previous must carry
		/// a procedure element and must not itself be a turn end point. An unresolved dynamic
		/// location on previous is solved first; that call receives this list and index by
		/// reference.
		/// </summary>
		private bool InsertTurnPoints( Waypoint previous,
									   Waypoint current,
									   AircraftProfile profile,
									   Distance distanceSinceTakeOff,
									   Altitude referenceAltitude,
									   ref int index )
		{
			if (previous.IsTurnEndPoint || previous.ProcedureElement == null)
				return false;

			bool locationFailed = false;
			if (   previous.ProcedureElement.HasDynamicLocation
				&& !previous.IsDynamicLocationValid)
			{
				// For departures, the procedure's vertical rate is set from the profile's climb
				// speed before the dynamic position is solved.
				if (previous.ProcedureOwner.PlateType == Charts.Type.Departure)
				{
					Speed climbSpeed = Speed.FromKnots(profile.ClimbSpeedKnots);
					int minVertSpeed;
					previous.ProcedureOwner.VerticalRateFPM
						= ArincDB.FindMinVertSpeedFPM(climbSpeed, out minVertSpeed);
				}

				// If the position cannot be found, a rate-limited warning is logged, previous is
				// moved onto its predecessor's location, and no turn is built for this leg.
				if (!previous.ProcedureElement.FindDynamicCoordinate(previous, profile,
																	 distanceSinceTakeOff,
																	 referenceAltitude,
																	 this, ref index))
				{
					locationFailed = true;
					Log.WarnLimited(StringTable.Lookup(15878), previous);
					if (previous.PreviousWaypoint != null)
						previous.Location = previous.PreviousWaypoint.Location;
				}
			}

			//Find the waypoint carrying the next procedure element, skipping direct-to insertions
			Waypoint next = current;
			// Direct-to insertions in the same procedure are stepped over to reach the waypoint
			// carrying the next element. This happens only when the first of them lies at least
			// one turn diameter from previous; a closer one stops the search with next lacking an
			// element, so no turn is built. next is read at index + offset because index is
			// current's 0-based position.
			int offset = 0;
			bool checkedDistance = false;
			while (   next != null
				   && next.ProcedureElement == null
				   && next.ProcedureOwner == previous.ProcedureOwner)
			{
				if (!next.IsDirectToInsertion) break;

				if (!checkedDistance)
				{
					checkedDistance = true;
					Distance distance = next.Location.FindDistance(previous.Location);
					if (profile.FindTurnDiameter().Feet > distance.Feet) break;
				}

				offset++;
				next = this[index + offset];
			}

			ArincDB.ProcedureElement nextElement = next?.ProcedureElement;
			if (locationFailed || nextElement == null)  return false;

			ArincDB.ProcedureElement prevElement = previous.ProcedureElement;
			// No turn is built across two procedures, into or out of a PI leg, when the next
			// element has no turn direction and previous is not dynamic, or when either end's
			// location has been customized.
			if (   previous.ProcedureOwner != next.ProcedureOwner
				|| nextElement.PathAndTermination == ArincDB.PathAndTermination.PI
				|| (   prevElement != null
					&& prevElement.PathAndTermination == ArincDB.PathAndTermination.PI))
			{
				return false;
			}

			if (   !nextElement.IsTurnDirectionSpecified
				&& (prevElement == null || !prevElement.HasDynamicLocation))
			{
				return false;
			}

			if (previous.IsProceduralLocationCustomized || current.IsProceduralLocationCustomized)
				return false;

			// The turn waypoint starts at previous's location with the next procedure as owner.
			// Previous's leg is refreshed so its incoming bearing is current when
			// TryCalculateTurnPoint reads it.
			Waypoint turnPoint = new Waypoint(this, previous.Location);
			turnPoint.IsTurnEndPoint = true;
			turnPoint.ProcedureOwner = next.ProcedureOwner;
			UpdateLegDistance(previous);

			// RF and AF legs with a turn direction become one fixed arc. quarterTurn, signed by
			// turn direction, converts between a radial from the arc centre and the tangent course
			// at that point.
			if (   nextElement.IsTurnDirectionSpecified
				&& (   nextElement.PathAndTermination == ArincDB.PathAndTermination.RF
					|| nextElement.PathAndTermination == ArincDB.PathAndTermination.AF))
			{
				Coordinate center = Coordinate.Null;
				Distance radius = Distance.Null;
				Angle endCourse = nextElement.MagneticCourse;
				Angle startCourse = prevElement.MagneticCourse;
				turnPoint.Location = current.Location;
				int quarterTurn = nextElement.TurnDirection == ArincDB.TurnDirection.Right ? 1440 : -1440;
				Distance maxArcLength = Distance.Zero;
				Waypoint beforePrevious = previous.PreviousWaypoint;

				// The arc is centred on the navaid. The radius is the navaid's distance to
				// current, because the second call overwrites the first, and the start and end
				// courses are the tangents at previous and at current.
				if (   nextElement.PathAndTermination == ArincDB.PathAndTermination.AF
					&& nextElement.Navaid != null)
				{
					//Arc around the navaid
					Angle courseToStart, courseToEnd;
					center = nextElement.Navaid.Location;
					Utilities.Geo.FindDistanceCourse(center, previous.Location, out radius, out courseToStart);
					Utilities.Geo.FindDistanceCourse(center, current.Location, out radius, out courseToEnd);
					startCourse = Angle.FromBaseUnits(courseToStart.BaseUnits + quarterTurn);
					endCourse = Angle.FromBaseUnits(courseToEnd.BaseUnits + quarterTurn);
				}
				else
				{
					// Without a published start course, the start course is taken as the course
					// into previous. It is measured from the fix location of the element before
					// previous's element, when that element differs from the one on the waypoint
					// before previous; otherwise it is measured from the waypoint before previous.
					if (startCourse.IsNull && previous.PreviousWaypoint != null)
					{
						Coordinate from = beforePrevious.Location;
						if (   prevElement.PreviousElement != null
							&& prevElement.PreviousElement != beforePrevious.ProcedureElement)
						{
							Coordinate fix = prevElement.PreviousElement.FixLocation;
							if (fix.IsValid)
								from = fix;
						}
						startCourse = Utilities.Geo.FindCourse(from, previous.Location);
					}

					if (startCourse.IsValid)
					{
						// The radius comes from chord geometry, chord = 2·r·sin(turn/2): a 6000 ft
						// chord with a 90° turn gives 3000 / sin 45° ≈ 4243 ft. The arc may be at
						// most three chords long. A turn of 250° or more leaves the centre unset
						// and is rejected below.
						Distance chord = Utilities.Geo.FindDistance(previous.Location, current.Location, false);
						maxArcLength = Distance.FromFeet(chord.Feet * 3);
						Distance halfChord = Distance.FromFeet(chord.Feet >> 1);
						bool isRight;
						int turnDeg = Utilities.Geo.FindTurnDeg(startCourse, endCourse,
																 nextElement.TurnDirection, out isRight);
						if (turnDeg < 250)
						{
							Angle halfTurn = Angle.FromDegrees(turnDeg / 2);
							double sinHalfTurn = halfTurn.SinOf();
							radius = Distance.FromFeet(halfChord.Feet / sinHalfTurn);
							if (radius.Feet < 0)
								radius.Feet = -radius.Feet;

							// The centre is refined once. It projects from previous along the
							// start radial, takes the radial from current toward that guess, and
							// projects from current. It then averages the radius with previous's
							// distance to that end guess and places the centre from previous along
							// that course. A tangent more than 95° off the start or end course
							// rejects the arc.
							Angle startRadial = Angle.FromBaseUnits(startCourse.BaseUnits + quarterTurn);
							Coordinate startGuess = Waypoint.TurnInfo.FindProjectedCoord(previous.Location, startRadial, radius);
							Distance guessDistance;
							Angle endRadial;
							Utilities.Geo.FindDistanceCourse(current.Location, startGuess, out guessDistance, out endRadial);
							Coordinate endGuess = Waypoint.TurnInfo.FindProjectedCoord(current.Location, endRadial, radius);
							Distance endDistance;
							Angle centerCourse;
							Utilities.Geo.FindDistanceCourse(previous.Location, endGuess, out endDistance, out centerCourse);
							radius.Feet = (radius.Feet + endDistance.Feet) >> 1;
							center = Waypoint.TurnInfo.FindProjectedCoord(previous.Location, centerCourse, radius);

							bool unusedRight;
							Angle arcStart = Angle.FromBaseUnits(centerCourse.BaseUnits - quarterTurn);
							if (Utilities.Geo.FindTurnDeg(startCourse, arcStart, ArincDB.TurnDirection.Either, out unusedRight) > 95)
								center = Coordinate.Null;
							startCourse = arcStart;

							Angle arcEnd = Angle.FromBaseUnits(endRadial.BaseUnits - quarterTurn);
							if (Utilities.Geo.FindTurnDeg(endCourse, arcEnd, ArincDB.TurnDirection.Either, out unusedRight) > 95)
								center = Coordinate.Null;
							endCourse = arcEnd;
						}
					}
				}

				if (!center.IsValid)  return false;

				bool isRightTurn = nextElement.TurnDirection == ArincDB.TurnDirection.Right;
				turnPoint.TurnConfig = new Waypoint.TurnInfo(center, radius, isRightTurn,
															 startCourse, endCourse, previous.Location);
				turnPoint.IsTurnEndPoint = true;
				turnPoint.IsNonDynamicTurnEndPoint = true;

				// When the arc has a length limit (RF arcs), it is accepted only if it is shorter
				// than three chords and ends within one eighth of its own length from current: an
				// 8000 ft arc must end within 1000 ft. AF arcs skip this check.
				bool accepted = true;
				if (maxArcLength.Feet > 0)
				{
					accepted = false;
					Distance arcLength = Distance.FromFeet(turnPoint.TurnConfig.ArcIncrementDistance.Feet
														 * turnPoint.TurnConfig.NumberOfIncrements);
					Distance tolerance = Distance.FromFeet(arcLength.Feet >> 3);
					if (   arcLength < maxArcLength
						&& Utilities.Geo.FindDistance(turnPoint.TurnConfig.GetArcPoint(1d),
													  current.Location, false) < tolerance)
					{
						accepted = true;
					}
				}

				if (!accepted)  return false;

				// Inserting at previous's 1-based Index places the turn point directly after
				// previous.
				InsertWaypointAt(previous.Index, turnPoint);
				RelinkTurnPoints(turnPoint, previous, ref index);
				return true;
			}

			// Other legs get a turn computed by TryCalculateTurnPoint, optionally followed by an
			// exit waypoint and a final waypoint. The final waypoint carries a second turn from
			// the exit course onto the target course, with the first turn's radius and its centre
			// placed perpendicular to the exit course on the turning side.
			Angle exitCourse, targetCourse;
			Coordinate exitPoint, finalPoint;
			if (!TryCalculateTurnPoint(turnPoint, previous, next, profile,
									   out exitCourse, out targetCourse,
									   out exitPoint, out finalPoint))
			{
				return false;
			}

			InsertWaypointAt(previous.Index, turnPoint);
			if (exitPoint.IsValid)
			{
				Waypoint exitWaypoint = new Waypoint(this, exitPoint);
				exitWaypoint.IsTurnEndPoint = true;
				exitWaypoint.SetProcedureOwner(next.ProcedureOwner);
				InsertWaypointAt(previous.Index + 1, exitWaypoint);

				if (finalPoint.IsValid)
				{
					Waypoint finalWaypoint = new Waypoint(this, finalPoint);
					finalWaypoint.IsTurnEndPoint = true;
					finalWaypoint.SetProcedureOwner(next.ProcedureOwner);
					InsertWaypointAt(previous.Index + 2, finalWaypoint);

					bool isRight;
					Utilities.Geo.FindTurnDeg(exitCourse, targetCourse, ArincDB.TurnDirection.Either, out isRight);
					Angle toCenter = Angle.FromDegrees(exitCourse.Degrees + (isRight ? 90 : -90));
					Waypoint.TurnInfo firstTurn = turnPoint.TurnConfig;
					finalWaypoint.TurnConfig = new Waypoint.TurnInfo(
						Waypoint.TurnInfo.FindProjectedCoord(exitPoint, toCenter, firstTurn.Radius),
						firstTurn.Radius, isRight, exitCourse, targetCourse, exitPoint);
				}
			}

			RelinkTurnPoints(turnPoint, previous, ref index);
			return true;
		}

		/// <summary>
		/// Steps index back by one so the caller's loop increment lands on the inserted turn point,
		/// then renumbers the list. It then walks forward from turnPoint for as long as the
		/// NextWaypoint links reach waypoints with a TurnConfig, pointing each back at previous and
		/// measuring its leg.
		/// </summary>
		private void RelinkTurnPoints(Waypoint turnPoint, Waypoint previous, ref int index)
		{
			index = index - 1;
			SetCorrectIndices();

			for (Waypoint wp = turnPoint; wp != null && wp.TurnConfig != null; wp = wp.NextWaypoint)
			{
				wp.PreviousWaypoint = previous;
				previous.NextWaypoint = wp;
				UpdateLegDistance(wp);
			}
		}

		/// <summary>
		/// Stores and returns the great-circle distance and course from the previous waypoint. A
		/// take-off end point that already has a valid distance keeps it. A waypoint with a turn
		/// uses the arc length |turn radians × radius|, less the preceding end point's distance
		/// when one precedes it: a quarter turn at 3000 ft gives about 4712 ft. The stored course
		/// is always the straight course. A waypoint without a predecessor is left unchanged, and
		/// zero is returned.
		/// </summary>
		private Distance UpdateLegDistance(Waypoint waypoint)
		{
			if (waypoint.PreviousWaypoint == null)  return Distance.Zero;

			Distance distance;
			Angle course;
			Utilities.Geo.FindDistanceCourse(waypoint.PreviousWaypoint.Location,
											 waypoint.Location,
											 out distance, out course);

			if (   waypoint.IsTakeOffEndPoint
				&& waypoint.DistanceFromPreviousWaypoint.IsValid)
			{
				distance = waypoint.DistanceFromPreviousWaypoint;
			}
			else
			{
				Waypoint.TurnInfo turn = waypoint.TurnConfig;
				if (turn != null)
				{
					distance = Distance.FromFeet(Math.Abs((int)(turn.TurnAmountRadians * turn.Radius.Feet)));
					if (waypoint.PreviousWaypoint.IsTakeOffEndPoint)
						distance -= waypoint.PreviousWaypoint.DistanceFromPreviousWaypoint;
				}
			}

			waypoint.DistanceFromPreviousWaypoint = distance;
			waypoint.BearingFromPreviousWaypoint = course;
			return distance;
		}

		/// <summary>
		/// Builds a turn of the profile's turn radius that starts at start on startCourse, with its
		/// centre one radius away on the turning side. It returns the arc's end point, or
		/// Coordinate.Null when no usable turn exists. exitCourse is the course at the arc's end.
		/// exitPoint and finalPoint, when set, bound a lead turn onto targetCourse.
		/// </summary>
		private Coordinate CalculateTurnExit( Coordinate start,
											  Angle startCourse,
											  Coordinate target,
											  Angle targetCourse,
											  ArincDB.TurnDirection direction,
											  AircraftProfile profile,
											  out Angle exitCourse,
											  out Coordinate exitPoint,
											  out Coordinate finalPoint,
											  out Waypoint.TurnInfo turn,
											  bool interceptCourse )
		{
			turn = null;
			Distance radius = profile.FindTurnRadius();
			bool isRight;
			Utilities.Geo.FindTurnDeg(startCourse, targetCourse, direction, out isRight);

			Angle toCenter = Angle.FromDegrees(startCourse.Degrees + (isRight ? 90 : -90));
			Coordinate center = Waypoint.TurnInfo.FindProjectedCoord(start, toCenter, radius);
			exitPoint = Coordinate.Null;
			finalPoint = Coordinate.Null;
			exitCourse = targetCourse;

			// In direct-to mode, the target course is replaced by the tangent from the circle to
			// the target, offset from the centre-to-target course by asin(r/d). One foot is added
			// to d so the division never has a zero divisor. With r = 3000 ft and d + 1 = 10000
			// ft, the ratio of 0.3 gives about 17.5°. Ratios above 0.99 (target on or inside the
			// circle) or below 0.0001 give no turn.
			if (!interceptCourse && target.IsValid)
			{
				//Turn onto the tangent line toward the target
				Distance centerDistance;
				Angle centerCourse;
				Utilities.Geo.FindDistanceCourse(center, target, out centerDistance, out centerCourse);
				double ratio = (double)radius.Feet / (double)(1 + centerDistance.Feet);
				if (ratio > 0.99 || ratio < 0.0001)
					return Coordinate.Null;

				Angle offset = Angle.FromRadians(Math.Asin(ratio));
				targetCourse = Angle.FromBaseUnits(centerCourse.BaseUnits
												 + (isRight ? offset.BaseUnits : -offset.BaseUnits));
			}

			Angle radial = Angle.FromDegrees(targetCourse.Degrees + (isRight ? -90 : 90));
			Coordinate tangentPoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing(center, radius, radial);
			Coordinate oppositePoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing(
				center, radius, Angle.FromDegrees(radial.Degrees + 180));
			bool adjust = true;
			exitCourse = targetCourse;
			Angle reverseCourse = Angle.FromBaseUnits(targetCourse.BaseUnits + 2880);

			// projected is the point on the target's inbound course, reached from the target along
			// reverseCourse, at the tangent point's distance. If its distance from the centre is
			// within 1% of the radius, the course already touches the circle and the tangent exit
			// stands.
			if (target.IsValid)
			{
				Distance tangentDistance = Utilities.Geo.FindDistance(tangentPoint, target, false);
				Coordinate projected = Utilities.Geo.FindCoordinateAtDistanceAndBearing(target, tangentDistance, reverseCourse);
				long tangentSquared = Utilities.Geo.FindDistance_SquaredUnits(center, tangentPoint);
				long projectedSquared = Utilities.Geo.FindDistance_SquaredUnits(center, projected);
				double ratio = Math.Sqrt((double)projectedSquared / (double)tangentSquared);

				// Otherwise the exit radial is shifted. When projected lies outside the circle,
				// the shift is 60°, signed by which side of the circle projected is nearer. When
				// inside, it is 45° × (d²/r²)^0.3 rounded, where d is projected's distance from
				// the tangent point. A shift of 1° or less keeps the tangent exit.
				if (interceptCourse && !(ratio > 0.99 && ratio < 1.01))
				{
					bool isOutside = projectedSquared > tangentSquared;
					bool nearerOpposite = Utilities.Geo.FindDistance_SquaredUnits(tangentPoint, projected)
										> Utilities.Geo.FindDistance_SquaredUnits(oppositePoint, projected);
					int shift;
					if (isOutside)
					{
						shift = nearerOpposite ? 60 : -60;
					}
					else
					{
						double scale = Math.Pow((double)Utilities.Geo.FindDistance_SquaredUnits(tangentPoint, projected)
											  / (double)tangentSquared, 0.3);
						shift = (int)Math.Round(45d * scale);
						adjust = shift > 1;
					}

					Angle shiftedRadial = Angle.FromDegrees(radial.Degrees + (isRight ? shift : -shift));
					exitCourse = Angle.FromDegrees(shiftedRadial.Degrees + (isRight ? 90 : -90));

					if (adjust)
					{
						// The shifted exit course is intersected with the inbound line. The turn
						// is rejected when the intercept lies farther off that line than its own
						// distance from the target and that distance exceeds 1000 ft.
						Coordinate intersect = Utilities.Geo.FindRouteIntersect(
							Utilities.Geo.FindCoordinateAtDistanceAndBearing(center, radius, shiftedRadial),
							exitCourse, target, reverseCourse);
						Distance interceptDistance = Utilities.Geo.FindDistance(intersect, target, false);
						Coordinate onCourse = Utilities.Geo.FindCoordinateAtDistanceAndBearing(target, interceptDistance, reverseCourse);
						Distance offCourse = Utilities.Geo.FindDistance(intersect, onCourse, false);

						if (offCourse.Feet > interceptDistance.Feet && interceptDistance.Feet > 1000)
							return Coordinate.Null;

						bool unusedRight;
						int interceptDeg = Math.Abs(Utilities.Geo.FindTurnDeg(exitCourse, targetCourse,
																			   ArincDB.TurnDirection.Either,
																			   out unusedRight));
						// An intercept of 15° or less joins the course directly. A larger one gets
						// a lead of tan(angle/2) × radius on either side of the join point: 60° at
						// 3000 ft gives about 1732 ft. A lead that is not shorter than the
						// intercept distance falls back to joining directly.
						if (interceptDeg <= 15)
						{
							exitPoint = onCourse;
							finalPoint = Coordinate.Null;
						}
						else
						{
							Angle halfAngle = Angle.FromDegrees(interceptDeg / 2);
							Distance lead = Distance.FromFeet((int)(Math.Tan(halfAngle.InRadians()) * radius.Feet));
							if (lead.Feet < interceptDistance.Feet)
							{
								exitPoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing(
									onCourse, lead, Angle.FromDegrees(exitCourse.Degrees + 180));
								finalPoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing(onCourse, lead, targetCourse);
							}
							else
							{
								exitPoint = onCourse;
								finalPoint = Coordinate.Null;
							}
						}
					}
				}
			}

			// Turns of more than 290° are rejected; otherwise the arc's end (GetArcPoint at 1) is
			// returned.
			turn = new Waypoint.TurnInfo(center, radius, isRight, startCourse, exitCourse, start);
			if (Math.Abs(turn.TurnAmountDegrees) > 290)
				return Coordinate.Null;

			return turn.GetArcPoint(1d);
		}

		/// <summary>
		/// Fills turnPoint with a turn from previous's incoming course onto the course toward next,
		/// and returns false when no turn applies. Previous must have an incoming bearing. When
		/// both waypoints carry elements, those elements must be consecutive in the procedure,
		/// checked in either direction.
		/// </summary>
		private bool TryCalculateTurnPoint( Waypoint turnPoint,
											Waypoint previous,
											Waypoint next,
											AircraftProfile profile,
											out Angle exitCourse,
											out Angle targetCourse,
											out Coordinate exitPoint,
											out Coordinate finalPoint )
		{
			exitPoint = Coordinate.Null;
			finalPoint = Coordinate.Null;
			exitCourse = Angle.Null;
			targetCourse = Angle.Null;

			if (   next == null
				|| previous == null
				|| !previous.BearingFromPreviousWaypoint.HasValue)
			{
				return false;
			}

			Angle incomingCourse = previous.BearingFromPreviousWaypoint.Value;
			ArincDB.ProcedureElement nextElement = next.ProcedureElement;
			ArincDB.TurnDirection direction = ArincDB.TurnDirection.Either;
			ArincDB.ProcedureElement prevElement = previous.ProcedureElement;

			//Only turn between consecutive procedure elements
			if (   nextElement != null
				&& prevElement != null
				&& (prevElement.NextElement == null || !prevElement.NextElement.IsEquivalent(nextElement))
				&& (nextElement.PreviousElement == null || !nextElement.PreviousElement.IsEquivalent(prevElement)))
			{
				return false;
			}

			// The next element's true course is intercepted when next has a fixed location or that
			// course is valid. Without a usable course, a fixed next location is flown to direct
			// along the straight course from previous. A dynamic next with no course gets no turn.
			bool interceptCourse = false;
			if (nextElement != null)
			{
				targetCourse = nextElement.TrueCourse;
				interceptCourse = !next.HasDynamicLocation || targetCourse.IsValid;
				direction = nextElement.TurnDirection;
			}

			if (nextElement == null || targetCourse.IsNull)
			{
				if (next.HasDynamicLocation)  return false;

				targetCourse = Utilities.Geo.FindCourse(previous.Location, next.Location);
				interceptCourse = false;
			}

			if (incomingCourse.IsNull || targetCourse.IsNull)
				return false;

			bool isRight;
			// Turns under 30° are ignored, and so are turns under 40° when not intercepting and
			// the turn direction is free. For example, from 090° onto 125° (35°), a direct leg
			// gets no turn but an intercept does.
			int turnDeg = Utilities.Geo.FindTurnDeg(incomingCourse, targetCourse, direction, out isRight);
			if (Math.Abs(turnDeg) < 30)
				return false;

			if (   Math.Abs(turnDeg) < 40
				&& !interceptCourse
				&& (   direction == ArincDB.TurnDirection.Either
					|| direction == default(ArincDB.TurnDirection)))
			{
				return false;
			}

			AircraftProfile.Current.FindTurnDist(turnDeg);

			Coordinate arcEnd = Coordinate.Null;
			Waypoint.TurnInfo turn = null;
			// If the intercept calculation fails, there is no turn at all; the direct calculation
			// runs only when not intercepting.
			if (interceptCourse)
			{
				Coordinate target = next.HasDynamicLocation ? Coordinate.Null : next.Location;
				arcEnd = CalculateTurnExit(previous.Location, incomingCourse, target, targetCourse,
										   direction, profile,
										   out exitCourse, out exitPoint, out finalPoint, out turn, true);
				if (arcEnd.IsNull)
					return false;
			}

			if (arcEnd.IsNull)
			{
				arcEnd = CalculateTurnExit(previous.Location, incomingCourse, next.Location, targetCourse,
										   direction, profile,
										   out exitCourse, out exitPoint, out finalPoint, out turn, false);
			}

			if (arcEnd.IsNull)
				return false;

			// The turn point sits at the arc's end, and its location counts as resolved.
			turnPoint.Location = arcEnd;
			turnPoint.IsDynamicLocationValid = true;
			turnPoint.TurnConfig = turn;
			return true;
		}

		/// <summary>
		/// True when analysis is forced, when the relative take-off time changed, or when the
		/// ordered locations (take-off end points excluded) differ from the StoreAnalysisState
		/// snapshot. An added waypoint is caught by the count check at the end.
		/// </summary>
		private bool NeedsWindAnalysis()
		{
			if (DoFullAnalysisNextTime)  return true;

			if (RelativeTakeOffTime.Milliseconds != m_AnalyzedTakeOffTime.Milliseconds)
				return true;

			int i = 0;
			foreach (Waypoint wp in this)
			{
				if (wp.IsTakeOffEndPoint)  continue;

				if (i >= m_AnalyzedLocations.Count)  return true;
				if (wp.Location != m_AnalyzedLocations[i])  return true;
				i++;
			}

			return i != m_AnalyzedLocations.Count;
		}

		/// <summary>
		/// Runs at the end of every full calculation, so the next calculation compares against the
		/// route just computed.
		/// </summary>
		private void StoreAnalysisState()
		{
			m_AnalyzedTakeOffTime = RelativeTakeOffTime;
			m_AnalyzedLocations.Clear();

			foreach (Waypoint wp in this)
			{
				if (!wp.IsTakeOffEndPoint)
					m_AnalyzedLocations.Add(wp.Location);
			}
		}

		/// <summary>
		/// Mirrors the route's fix waypoints, in order, into the navaid layer's FixesInRoute list.
		/// The list is rebuilt only when the count differs or a name at some position changed, and
		/// is cleared when the route has no fixes. Entries carry no distance or bearing.
		/// </summary>
		private void UpdateFixesInRoute()
		{
			List<NavDB.FixInfo> fixes = null;
			List<NavDB.FixInfo.SearchResult> results = NavDB.NavaidLayer.FixesInRoute;

			foreach (Waypoint wp in this)
			{
				if (wp.Type == Waypoint.WaypointType.Fix)
				{
					if (fixes == null)
						fixes = new List<NavDB.FixInfo>();

					Waypoint.WaypointTypeInfo.FixWaypointInfo info
						= wp.TypeInfo as Waypoint.WaypointTypeInfo.FixWaypointInfo;
					fixes.Add(info.Fix);
				}
			}

			if (fixes == null || fixes.Count == 0)
			{
				results.Clear();
				return;
			}

			if (fixes.Count > 0 && fixes.Count == results.Count)
			{
				bool changed = false;
				for (int i = fixes.Count - 1; i >= 0; i--)
				{
					if ((string)fixes[i].FixName != (string)results[i].Fix.FixName)
						changed = true;
				}

				if (!changed)  return;
			}

			results.Clear();
			foreach (NavDB.FixInfo fix in fixes)
			{
				results.Add(new NavDB.FixInfo.SearchResult(fix, DistanceBearing.Null));
			}
		}

		/// <summary>
		/// A partial update only relinks and refreshes each waypoint's route lines. A full update
		/// resets altitude-change data, may analyze winds, and then lets each waypoint determine
		/// its take-off end points; if any changed, the whole calculation restarts as a repeat pass
		/// without wind analysis. After that, segments are built and time and fuel totals are
		/// accumulated leg by leg onto each next waypoint.
		/// </summary>
		private void CalculateRouteData(bool fullUpdate, bool analyzeWinds, bool isRepeatPass)
		{
			LinkWaypoints(isRepeatPass);

			if (!fullUpdate)
			{
				foreach (Waypoint waypoint in this)
				{
					waypoint.UpdateRouteLines();
				}
				return;
			}

			bool needsAnalysis = NeedsWindAnalysis();

			foreach (Waypoint waypoint in this)
			{
				waypoint.AltitudeChange = null;
				waypoint.IsExpectedAltitudePartOfAscentOrDescent = false;
			}

			// Winds are analyzed when something changed or the cache is empty, but only for the
			// active plan unless the setting allows every plan.
			if ((analyzeWinds && needsAnalysis) || Winds.Count < 1)
			{
				if (   Plan == AppState.ActiveFlightPlan
					|| !AppServices.AppSettings.OnlyAnalyzeWindsForActivePlan)
				{
					AnalyzeWinds();
				}
			}

			bool endPointsChanged = false;
			foreach (Waypoint item in this)
			{
				if (item.DetermineTakeOffEndPoints(this))
				{
					endPointsChanged = true;
					break;
				}
			}
			if (endPointsChanged)
			{
				CalculateRouteData(true, false, true);
				return;
			}

			bool hasAltitudes = !AreAllAltitudesNull();
			// Within two seconds of DeferUpdate, segments are built in deferred mode.
			bool isUpdateDeferred = Time.ApplicationTime < m_DeferredUntil;
			float fuelBurned = 0;

			// Without altitudes, expected altitude is ground elevation for take-off locations and
			// grounded waypoints and null everywhere else.
			if (!hasAltitudes)
			{
				Distance distanceFromStart = Distance.Zero;

				foreach (Waypoint wp in this)
				{
					wp.DistanceFromStart = distanceFromStart;
					wp.AltitudeChange = null;
					wp.ExpectedAltitude
						= (   !wp.IsTakeOffLocation
						   && !wp.IsGrounded)
						? Altitude.Null
						: wp.GroundElevation;
					wp.IsExpectedAltitudePartOfAscentOrDescent = false;
					wp.UpdateRouteSegments(this,
										   isUpdateDeferred,
										   ref distanceFromStart,
										   ref fuelBurned,
										   false);
					wp.UpdateRouteLines();
				}
			}
			else
			{
				// Altitude changes and winds are worked out for every waypoint before any segment
				// is built, and the elevation sample counter is reset for this pass.
				ProcessAltitudeChanges();

				Distance distanceFromStart = Distance.Zero;
				Waypoint.ElevationSampleCount = 0;
				foreach (Waypoint waypoint in this)
				{
					waypoint.DistanceFromStart = distanceFromStart;
					waypoint.FuelBurnedSinceStart = fuelBurned;
					waypoint.UpdateRouteSegments(this, isUpdateDeferred,
						ref distanceFromStart, ref fuelBurned, true);
					waypoint.UpdateRouteLines();
				}
			}

			// FirstWaypoint is not null here, because RecalculateRoute returns early on an empty
			// list.
			FirstWaypoint.TimeOffsetFromStart = Time.Zero;
			FirstWaypoint.TimeSincePreviousTakeoff = Time.Zero;
			FirstWaypoint.TimeSinceFuelStop = Time.Zero;
			FirstWaypoint.FuelBurnedSinceStart = 0;
			FirstWaypoint.FuelBurnedSincePreviousTakeoff = 0;
			FirstWaypoint.FuelBurnedSinceFuelStop = 0;

			Time predictedTimeOffsetFromStart = Time.Zero;
			Time predictedPreviousTakeoff = Time.Zero;
			Time predictedSincePreviousFuelStop = Time.Zero;

			double predictedFuelBurnedFromPreviousTakeoff = 0;
			double predictedFuelBurnedSinceStart = 0;
			double predictedFuelBurnedSincePreviousFuelStop = 0;

			// The fuel burn rate is floored at 0.1 and cruise speed at 5 kt, which keeps the
			// division below nonzero. A leg without segments is estimated at cruise speed: 60 NM
			// at 120 kt takes 0.5 h and burns 5 units at a rate of 10.
			double fuelBurnRate = AircraftProfile.Current.FuelBurnRate;
			if (fuelBurnRate < 0.1)  fuelBurnRate = 0.1;

			int crs = AircraftProfile.Current.CruiseSpeedKnots;
			if (crs < 5) crs = 5;
			foreach (Waypoint waypoint in this)
			{
				// The last waypoint has no outgoing leg. Totals are stored on the next waypoint. A
				// take-off location resets the since-take-off sums before its outgoing leg, and
				// also the since-fuel-stop sums when it is a fuel stop.
				if (waypoint.NextWaypoint == null)  continue;

				if (waypoint.IsTakeOffLocation)
				{
					predictedPreviousTakeoff = Time.Zero;
					predictedFuelBurnedFromPreviousTakeoff = 0;
					if (waypoint.IsFuelStop)
					{
						predictedSincePreviousFuelStop = Time.Zero;
						predictedFuelBurnedSincePreviousFuelStop = 0;
					}
				}

				if (waypoint.RouteSegments != null)
				{
					Waypoint.RouteSegment[] subs = waypoint.RouteSegments;
					for (int i = 0; i < subs.Length; i++)
					{
						Waypoint.RouteSegment seg = subs[i];
						Time overheadDur = seg.ExpectedDuration;
						predictedTimeOffsetFromStart += overheadDur;
						predictedPreviousTakeoff += overheadDur;
						predictedSincePreviousFuelStop += overheadDur;
						predictedFuelBurnedSinceStart += seg.FuelBurned;
						predictedFuelBurnedFromPreviousTakeoff += seg.FuelBurned;
						predictedFuelBurnedSincePreviousFuelStop += seg.FuelBurned;
					}
				}
				else
				{
					Distance legDistance = waypoint.NextWaypoint.DistanceFromPreviousWaypoint;

					double estimatedHours = legDistance.InNauticalMiles / crs;
					Time time = Time.FromHours(estimatedHours);
					predictedTimeOffsetFromStart += time;
					predictedPreviousTakeoff += time;
					predictedSincePreviousFuelStop += time;

					double value = estimatedHours * fuelBurnRate;

					predictedFuelBurnedSinceStart += value;
					predictedFuelBurnedFromPreviousTakeoff += value;
					predictedFuelBurnedSincePreviousFuelStop += value;
				}

				waypoint.NextWaypoint.TimeOffsetFromStart =
					predictedTimeOffsetFromStart;
				waypoint.NextWaypoint.TimeSincePreviousTakeoff =
					predictedPreviousTakeoff;
				waypoint.NextWaypoint.TimeSinceFuelStop =
					predictedSincePreviousFuelStop;

				waypoint.NextWaypoint.FuelBurnedSinceStart =
					(float)predictedFuelBurnedSinceStart;
				waypoint.NextWaypoint.FuelBurnedSincePreviousTakeoff =
					(float)predictedFuelBurnedFromPreviousTakeoff;
				waypoint.NextWaypoint.FuelBurnedSinceFuelStop =
					(float)predictedFuelBurnedSincePreviousFuelStop;
			}

			UpdateTotalDistance(hasAltitudes);

			StoreAnalysisState();
		}

		public void ProcessAltitudeChanges()
		{
			foreach (Waypoint waypoint in this)
			{
				waypoint.CalculateAltitudeChangeAndWind(this);
			}
		}

		/// <summary>
		/// Counts take-off locations other than the first waypoint: in A-B-C-D with take-off flags
		/// on A, C and D, the count is 2.
		/// </summary>
		public int GetLandingCount()
		{
			int count = 0;

			foreach (Waypoint waypoint in this)
			{
				if (waypoint.IsTakeOffLocation
					&& waypoint.PreviousWaypoint != null)
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Redundant target altitudes are cleared first, so an optimization waypoint whose altitude
		/// was just judged redundant is then removed. The loop walks backwards because RemoveAt
		/// shifts later entries and recalculates each time.
		/// </summary>
		public void RemoveUnusedOptimizationWaypoints(bool forced)
		{
			RemoveUnnecessaryTargetAltitudes(forced);

			for (int i = Count - 1; i >= 0; i--)
			{
				Waypoint wp = this[i];

				if (   !wp.WasInsertedForAltitudeOptimization
					|| !wp.TargetAltitude.IsNull)
				{
					continue;
				}

				RemoveAt(i);
			}
		}

		//returns true if waypoints were removed
		public bool RemoveUnnecessaryTargetAltitudes(bool forced)
		{
			// A target altitude is cleared when the nearest earlier waypoint it would inherit from
			// has the same altitude, such as 5000 ft after 5000 ft. It is kept when it comes from
			// a procedure path element, or when the next leg changes altitude while the first
			// segment out of this waypoint rises. forced also clears take-off end point altitudes
			// instead of copying the take-off altitude onto them. A final airport landing without
			// an end point always loses its target altitude.
			if (DisableRemovalOfUnnecessaryTargetAltitudes) return false;

			int originalCount = Count;
			foreach (Waypoint wp in this)
			{
				if (wp.TargetAltitude.IsNull) continue;

				if (wp.IsTakeOffLocation)
				{
					if (wp.TakeOffEndPoint != null)
					{
						wp.TakeOffEndPoint.TargetAltitude =
							forced ? Altitude.Null : wp.TargetAltitude;
					}
					else if (wp.NextWaypoint == null && wp == LastWaypoint)
					{
						if (wp.IsAirportLanding)
						{
							wp.TargetAltitude = Altitude.Null;
							continue;
						}
					}
				}

				if (wp.IsTakeOffEndPoint && !forced)  continue;

				if (wp.IsTargetAltitudeSpecifiedByPathElement) continue;

				Waypoint existing = GetInheritedWaypointAltitude(wp, false);
				if (existing == null) continue;
				if (existing.TargetAltitude != wp.TargetAltitude) continue;

				Waypoint next = wp.NextWaypoint;
				if (next == null)  continue;
				if (next.AltitudeChange != null)
				{
					Altitude change = next.AltitudeChange.ChangeInAltitude;
					if (   change.Feet != 0
						&& wp.RouteSegments != null
						&& wp.RouteSegments[0].AltitudeRisePerKFeet.Feet != 0)
					{
						continue;
					}
				}

				wp.TargetAltitude = Altitude.Null;
			}
			return Count != originalCount;
		}

		public sbyte GetTailWind( Distance distFromStart,
								  int hoursAhead,
								  Altitude altitude )
		{
			return 0;
		}

		/// <summary>
		/// DeferUpdate opens a two-second window of deferred segment updates, and AllowUpdate ends
		/// it at once.
		/// </summary>
		public void DeferUpdate()
		{
			m_DeferredUntil = Time.ApplicationTime + Time.FromSeconds(2);
		}

		public void AllowUpdate()
		{
			m_DeferredUntil = Time.Zero;
		}

		public void ResetWindCache()
		{
			Winds.Clear();
		}

		/// <summary>
		/// The linear scan expects Winds in increasing distance. It returns the index of the last
		/// sample starting at or before distFromStart, searching from startIndex + 1. With samples
		/// at 0, 10 and 20 NM and startIndex -1, a distance of 15 NM gives 1 and 25 NM gives 2. It
		/// returns -1 only when there are no samples.
		/// </summary>
		public int GetWindSampleIndex(Distance distFromStart, int startIndex)
		{
			int count = Winds.Count;
			if (count == 0)  return -1;

			for (int i = startIndex + 1;  i < count;  i++)
			{
				if (distFromStart < Winds[i].DistanceFromStart)
					return i - 1;
			}

			return count - 1;
		}

		/// <summary>
		/// A distance before the first sample still gets the first sample, and one past the last
		/// sample gets the last.
		/// </summary>
		public WindSample GetWindSample(Distance distFromStart)
		{
			if (Winds.Count == 0)  return null;

			WindSample previous = Winds[0];
			foreach (WindSample sample in Winds)
			{
				if (distFromStart < sample.DistanceFromStart)
					return previous;

				previous = sample;
			}

			return Winds[Winds.Count - 1];
		}

		/// <summary>
		/// Rebuilds the wind cache, leaving Winds empty when the database is disabled, no altitude
		/// is set, or there are fewer than two waypoints. Each waypoint's FindWindSamples call
		/// shares the running distance, time, altitude and wind-index state by reference, in route
		/// order.
		/// </summary>
		public void AnalyzeWinds()
		{
			ResetWindCache();

			if (!lorriRo.Winds.Database.IsEnabled)  return;
			if (AreAllAltitudesNull())  return;
			if (Count < 2)              return;

			Distance distanceFromStart = Distance.Zero;
			bool firstSampleOfAll = false;
			double hoursFromStart = RelativeTakeOffTime.ToHours();
			Altitude lastAltitude = Altitude.Null;
			int lastAltIndex = -1;
			Distance nextAltChange = Distance.Zero;
			int lastWindIndex = -1;
			foreach (Waypoint waypoint in this)
			{
				// The two ifs form one condition: not a take-off location and having a valid
				// target altitude. For such a waypoint, nextAltChange is updated only when the
				// target lies above a valid ground elevation.
				if (waypoint.IsTakeOffLocation == false)
				if (waypoint.TargetAltitude.IsValid)
				{
					Altitude groundElevation = waypoint.GroundElevation;

					Altitude altChange = waypoint.TargetAltitude - groundElevation;
					if (altChange.Feet > 0)
					{
						if (groundElevation.IsValid)
						{
							nextAltChange = Waypoint.AltitudeChangeCalculations.CalculateDistanceRequiredToChangeAltitude(waypoint, groundElevation, altChange, true);
						}
					}
				}

				waypoint.FindWindSamples(ref distanceFromStart,
										 ref firstSampleOfAll,
										 ref lastWindIndex,
										 ref lastAltitude,
										 ref hoursFromStart,
										 ref lastAltIndex,
										 ref nextAltChange);
			}

			lorriRo.Winds.Database windsDb = lorriRo.Winds.Database.Instance;

			//Load the cells now
			Lock.Execute(lorriRo.Winds.Database.DataLock, "WaypointList.AnalyzeWinds", delegate()
			{
				// Inside the database lock, every sample gets one wind per database altitude
				// level, with Values[i] matching AltitudesFeet[i].
				List<int> altitudes = windsDb.MetaData.AltitudesFeet;
				int count = altitudes.Count;
				for (int i = 0;  i < count;  i++)
				{
					Altitude altitude = Altitude.FromFeet(altitudes[i]);
					for (int s = Winds.Count - 1;  s >= 0;  s--)
					{
						WindSample sample = Winds[s];
						lorriRo.Winds.Wind data = windsDb.GetData(sample.Indices, sample.TimeIndex, altitude);
						sample.Values[i] = data;
					}
				}

				//Use wind data to determine speed change per altitude chunks:
				foreach (WindSample sample in Winds)
				{
					// Adjacent levels then get the speed change per 4096 ft between them, stored
					// as the up delta of level x-1 and the down delta of level x. For example, 10
					// kt at 3000 ft and 25 kt at 6000 ft give 4096 × 15 / 3000 = 20 with integer
					// division. Each wind is written back into Values after its deltas are set,
					// and the top level is written after the loop. A null lower wind leaves both
					// deltas unset.
					lorriRo.Winds.Wind lasConWit = sample.Values[0];
					Altitude lastAlt = Altitude.FromFeet(altitudes[0]);
					int x;

					for (x = 1; x < count; x++)
					{
						Altitude newAlt = Altitude.FromFeet(altitudes[x]);
						lorriRo.Winds.Wind newWind = sample.Values[x];
						if (!lasConWit.IsNull)
						{
							int spdChng = newWind.EncodedSpeed - lasConWit.EncodedSpeed;
							int chng = newAlt.Feet - lastAlt.Feet;
							sbyte rpKFt = (sbyte)((4096 * spdChng) / chng);

							lasConWit.SpeedDeltaUp_per4Kft = rpKFt;
							newWind.SpeedDeltaDown_per4Kft = rpKFt;
						}

						sample.Values[x-1] = lasConWit;

						lastAlt = newAlt;
						lasConWit = newWind;
					}
					sample.Values[x-1] = lasConWit;
				}
			});
		}

		/// <summary>
		/// One wind-database lookup point along the route, holding a wind for each database
		/// altitude level in Values.
		/// </summary>
		public class WindSample
		{
			public WindSample( int id,
							   Winds.Database.IndexResult indices,
							   Distance distFromStart,
							   Angle routeCourse,
							   Speed airspeed,
							   int timeIndex,
							   int altCount )
			{
				ID               = id;
				Indices          = indices;
				DistanceFromStart = distFromStart;
				// A new sample's end distance starts open-ended, at the maximum distance.
				EndDistanceFromStart = Distance.MaxValue;
				Airspeed         = airspeed;
				RouteCourse      = routeCourse;
				TimeIndex        = timeIndex;
				Values           = new Winds.Wind[altCount];
			}

			public int ID;
			public Winds.Database.IndexResult Indices;
			public Distance DistanceFromStart;
			public Distance EndDistanceFromStart;
			public Angle RouteCourse;
			public int TimeIndex;
			public Speed Airspeed;
			public Winds.Wind[] Values;

			/// <summary>
			/// A sample is valid when its region index is zero or more.
			/// </summary>
			public bool IsValid { get => Indices.RegionIndex >= 0; }

			public override string ToString()
			{
				return
					"@"          + DistanceFromStart +
					", Spd="     + Airspeed +
					", Crs="     + RouteCourse +
					", Indices=" + Indices  + "}";
			}

			/// <summary>
			/// These two overloads fill in the sample's own airspeed and course.
			/// </summary>
			public bool CalculateTailWind( int altIndex,
										   Altitude altitudeDelta,
										   out int tailWind )
			{
				return CalculateTailWind(altIndex,
										 altitudeDelta.Feet,
										 Airspeed.Knots,
										 this.RouteCourse,
										 out tailWind );
			}

			public bool CalculateTailWind( int altIndex,
										  int altDeltaFt,
										  int knots,
										  out int tailWind )
			{
				return CalculateTailWind(altIndex,
										 altDeltaFt,
										 knots,
										 this.RouteCourse,
										 out tailWind );
			}

			/// <summary>
			/// Computes the along-track wind component in knots. The level's encoded speed is first
			/// moved by altDeltaFt using the up or down delta, which is per 4096 ft, hence the
			/// shift by 12: with a delta of 20, 1500 ft up adds 30000 &gt;&gt; 12 = 7 kt. A null
			/// wind returns false with tailWind 0. A speed below 2 kt returns true with tailWind 0.
			/// The wind speed is capped just below the airspeed, keeping the arcsine argument under
			/// 1.
			/// </summary>
			public bool CalculateTailWind( int altIndex,
										   int altDeltaFt,
										   int knots,
										   Angle routeCourse,
										   out int tailWind )
			{
				tailWind = 0;

				Winds.Wind wind = Values[altIndex];

				int speed = wind.EncodedSpeed;

				if (altDeltaFt >= 0)
					speed += (altDeltaFt * wind.SpeedDeltaUp_per4Kft) >> 12;
				else
					speed += (altDeltaFt * wind.SpeedDeltaDown_per4Kft) >> 12;

				if (wind.IsNull)
				{
					return false;
				}

				if (speed >= knots) speed = knots - 1;

				if (speed >= 2)
				{
					// relative is the route course measured against the direction the wind blows
					// toward, and correction is asin(sin(relative) × wind / airspeed). The result
					// is airspeed × cos(correction) + wind × cos(relative) − airspeed: a wind
					// blowing straight along the course gives +wind, and one blowing straight
					// against it gives −wind.
					Angle windAngle = wind.Direction;
					Angle windToward = Angle.FromBaseUnits(windAngle.BaseUnits + 2880);
					Angle relative = routeCourse - windToward;

					Angle correction = Angle.FromDegrees(
						MathUtil.TrigMath.FastArcSinDegrees((relative.SinOf_s25() >> 13) * speed / knots));
					int cosCorrection = correction.CosOf_s25() >> 13;

					int headerWind = (knots * cosCorrection) >> 12;

					int cosRelative = relative.CosOf_s25() >> 13;
					int windVal = (speed * cosRelative) >> 12;

					tailWind = headerWind + windVal - knots;
				}

				return true;
			}
		}

		/// <summary>
		/// Immutable straight piece of a drawn route, with start and end altitudes. Its calculator
		/// measures distance from the line up to MaxCrossTrackError.
		/// </summary>
		public class RouteLine
		{
			public RouteLine
				( Coordinate startLocation, Coordinate endLocation,
				  Distance length,
				  Altitude startAltitude, Altitude endAltitude )
			{
				this.DistanceCalculator = new MathUtil.DistanceFromLineCalculator(
					startLocation, endLocation, MaxCrossTrackError, true);

				this.Course        = Utilities.Geo.FindCourse(startLocation, endLocation);

				this.Length        = length;
				this.StartAltitude = startAltitude;
				this.EndAltitude   = endAltitude;
			}

			public static RouteLine Create
			( Coordinate startLocation, Coordinate endLocation,
			  Altitude   startAltitude,
			  Altitude   endAltitude )
			{
				Distance length = startLocation.FindDistance(endLocation);

				return new RouteLine(startLocation, endLocation,
									 length, startAltitude, endAltitude);
			}

			/// <summary>
			/// altRisePerKFeet is the altitude change per 1024 ft of length, hence the shift by 10:
			/// a rise of 50 over 10240 ft ends 500 ft higher, and negative values descend.
			/// </summary>
			public static RouteLine Create
			( Coordinate startLocation, Coordinate endLocation,
			  Altitude   startAltitude,
			  int        altRisePerKFeet )
			{
				Distance length = startLocation.FindDistance(endLocation);

				int altitudeChange
					= (altRisePerKFeet * length.Feet) >> 10;

				Altitude endAltitude = Altitude.FromFeet(startAltitude.Feet
													   + altitudeChange);

				return new RouteLine
					(startLocation, endLocation,
					 length,
					 startAltitude,
					 endAltitude);
			}

			public override string ToString()
			{
				return
					"{"                     +
					"Len="    + Length      + ", "  +
					"Crs="    + Course      + ", "  +
					StartLocation + "," + EndLocation   + ", "  +
					StartAltitude + "," + EndAltitude   +
					"}"
				;
			}

			public readonly MathUtil.DistanceFromLineCalculator DistanceCalculator;

			public Coordinate StartLocation { get { return DistanceCalculator.LineStart; } }

			public Coordinate EndLocation   { get { return DistanceCalculator.LineEnd; } }

			public readonly Distance Length;
			public readonly Angle Course;
			public readonly Altitude StartAltitude, EndAltitude;

			/// <summary>
			/// Static and mutable, and read when each RouteLine is constructed, so changing it
			/// affects only lines created afterwards.
			/// </summary>
			public static Coordinate1 MaxCrossTrackError
				= Coordinate1.FromMinutes(50);
		}

		/// <summary>
		/// Holds the state of a single waypoint edit; a new OnStarted overwrites it. OnStarted
		/// inserts or selects the waypoint and records the start time, pointer position and
		/// location. OnDragged and OnDragEnded only relay to static events, and OnEnded commits or
		/// rolls back.
		/// </summary>
		public class EditManager
		{
			private WaypointList m_List;
			internal EditManager(WaypointList list)
			{
				m_List = list;
			}

			public bool IsWaypointNew { get; private set; }
			public bool WasWaypointNew { get; private set; }

			public Waypoint Waypoint { get; private set; }
			public Waypoint PreviousWaypoint { get; private set; }

			public static event Action<WaypointList> Started;
			/// <summary>
			/// A new waypoint (insertionIndex ≥ 0 and a point given) is inserted and selected;
			/// otherwise the existing waypoint is selected by lookup. The starting location is
			/// saved for rollback, the drag latch is reset, and only a partial refresh runs. Always
			/// returns true.
			/// </summary>
			public bool OnStarted( Waypoint editedPoint,
								   int insertionIndex,
								   Point mousePosition )
			{
				_WasDragged = null;
				StartTime = Time.ApplicationTime;
				StartMousePosition = mousePosition;
				IsWaypointNew = insertionIndex >= 0 && editedPoint != null;
				WasWaypointNew = IsWaypointNew;

				Waypoint = editedPoint;
				WaypointInitialLocation = Waypoint.Location;
				PreviousWaypoint = null;

				if (IsWaypointNew)
				{
					m_List.Insert(insertionIndex, editedPoint);
					m_List.SelectedIndex = insertionIndex;
				}
				else
				{
					m_List.SelectedIndex = m_List.IndexOf(editedPoint);
				}
				PreviousWaypoint = Waypoint;

				m_List.RefreshRoute(false);

				if (Started != null)
					Started(m_List);

				return true;
			}

			public static event Action<WaypointList, Point>
			Dragged;
			public void OnDragged( Point mousePosition )
			{
				if (Dragged != null)
					Dragged(m_List, mousePosition);
			}

			public static event Action<WaypointList, Point, bool>
			DragEnded;
			public void OnDragEnded( Point mousePosition )
			{
				if (DragEnded != null)
					DragEnded(m_List, mousePosition, WasDragged(mousePosition));
			}

			public object LastHandledChangeEvent { get; private set; }

			public static event Action<WaypointList, WaypointListEditEvent>
			Ended;
			/// <summary>
			/// State is cleared before the list is touched, so a nested call sees no edit and
			/// returns. Cancelling a new waypoint removes it, and since RemoveAt already
			/// recalculates, no further refresh runs. Cancelling an existing one restores its
			/// starting location. Otherwise a full refresh runs and changeEvent, if given, is kept
			/// as LastHandledChangeEvent. Ended fires with the cancelled flag.
			/// </summary>
			public void OnEnded( bool isCommitted,
								 bool wasDragged,
								 object changeEvent )
			{
				if (Waypoint == null) return;

				Waypoint waypoint = Waypoint;
				bool isNew = IsWaypointNew;
				Waypoint = null;
				IsWaypointNew = false;

				if (waypoint == null)  return;

				bool refresh = true;
				if (!isCommitted)
				{
					if (isNew)
					{
						m_List.Remove(waypoint);
						refresh = false;
					}
					else
					{
						waypoint.Location = WaypointInitialLocation;
					}
				}

				if (refresh)
				{
					if (changeEvent != null)
						LastHandledChangeEvent = changeEvent;

					m_List.RefreshRoute(true);
				}

				Ended?.Invoke( m_List,
							   new WaypointListEditEvent
								   ( waypoint, isNew,
									 !isCommitted, wasDragged) );
			}

			/// <summary>
			/// Reports the latched drag result without measuring anything, so it stays false until
			/// WasDragged has latched true.
			/// </summary>
			public bool WasDraggedTooSoon()
			{
				if (_WasDragged.HasValue)
					if (_WasDragged.Value)
						return true;
				return false;
			}

			private bool? _WasDragged = null;
			/// <summary>
			/// Latches true once the pointer has moved a distance of 20 or more from
			/// StartMousePosition, and then stays true for this edit. Smaller moves return false
			/// without latching.
			/// </summary>
			public bool WasDragged(Point currentMousePosition)
			{
				if (_WasDragged.HasValue) return _WasDragged.Value;

				int amt = (int) MathUtil.FindPointDistance(
					StartMousePosition, currentMousePosition);

				if (amt >= 20)
				{
					_WasDragged = true;
					return _WasDragged.Value;
				}

				return false;
			}

			public Coordinate WaypointInitialLocation { get; private set; }
			public Time StartTime { get; private set; }
			/// <summary>
			/// Measured in application time from the OnStarted call.
			/// </summary>
			public Time EditDuration { get {
				return Time.ApplicationTime - StartTime; } }
			public Point StartMousePosition { get; private set; }
		}

		/// <summary>
		/// Passed to Ended; WasEditCommitted is simply the inverse of WasEditCancelled.
		/// </summary>
		public class WaypointListEditEvent
		{
			public WaypointListEditEvent
				( Waypoint waypoint, bool isNew,
				  bool wasCancelled, bool wasDragged )
			{
				this.Waypoint         = waypoint;
				this.IsWaypointNew    = isNew;
				this.WasEditCancelled = wasCancelled;
				this.WasDragged       = wasDragged;
			}

			public bool WasEditCommitted { get { return !WasEditCancelled; } }

			public readonly Waypoint Waypoint;
			public readonly bool     IsWaypointNew,
									 WasEditCancelled,
									 WasDragged;
		}

		#region total distance
		/* total distance */
		public Distance TotalDistance { get; private set; }
		/// <summary>
		/// Sums leg distances over waypoints that have a predecessor, skipping null or negative
		/// legs with a rate-limited warning. After a full calculation this replaces the total that
		/// LinkWaypoints set.
		/// </summary>
		private void UpdateTotalDistance(bool hasAltitudes)
		{
			Distance net = Distance.Zero;
			foreach (Waypoint wp in this)
			{
				if (wp.PreviousWaypoint != null)
				{
					Distance distFromPrev =
						wp.DistanceFromPreviousWaypoint;
					if (   distFromPrev.IsNull
						|| distFromPrev.Feet < 0)
					{
						Log.WarnLimited("Bad distance ever.",
										wp.DistanceFromPreviousWaypoint);
						continue;
					}

					net += wp.DistanceFromPreviousWaypoint;
				}
			}
			TotalDistance = net;
		}
		#endregion //total distance
	}
}
