/*
 * Handles editing actions on the route panel's waypoint list. A nested control's handler either
 * inserts the aircraft's position as a route point or performs a direct-to. Small context classes
 * carry what a deferred callback needs (a waypoint, an owner panel, an offset or a plan change)
 * into methods that run later. The search-result callbacks edit RouteWaypoints in place, then
 * update route data, raise an Edited change event on the plan and refresh the panel, in that
 * order. Shared state is reached through AppState and the RoutePanel.Instance singleton.
 */
using lorriRo;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


  internal partial class RoutePanel : FormBase
  {
    public partial class LayoutMetrics : ControlBase
    {
      /// <summary>
      /// Picks one of two actions for this control's waypoint. If it is the first and only route
      /// point, a waypoint at the aircraft's location is inserted, unless the aircraft is within
      /// 3000 feet of it. Otherwise a direct-to is run, and on success the map switches to tracking
      /// the airplane.
      /// </summary>
      private void CheckAndInsertWaypoint(ControlBase sender, Point point)
      {
        Distance distance;
        // Captured before the direct-to runs, while the plan's target may not yet have changed, so
        // the later check reflects whether this waypoint was already being flown to.
        var wasCurrentTarget = this.currentWaypoint == AppState.ActiveFlightPlan.CurrentTargetWaypoint;
        if (this.currentWaypoint.Index == 1 && this.currentWaypoint.Route.Count == 1)
        {
          var location = this.currentWaypoint.Location;
          distance = location.FindDistance(AppState.AircraftStatus.Location);
          // For example, a waypoint 2500 feet away returns with nothing inserted, while one 4000
          // feet away gets a new point added.
          if (distance.Feet < 3000)
          {
            return;
          }
          var aircraftWaypoint = new Waypoint(this.currentWaypoint.Route, AppState.AircraftStatus.Location);
          AppState.ActiveFlightPlan.InsertRoutePoint(aircraftWaypoint, -1, true, false);
          // The panel is refreshed and both its canvas and content panel are asked to repaint, so
          // the inserted point appears.
          RoutePanel.Instance.Refresh();
          RoutePanel.Instance.ContentCanvas.RequestRender(StringTable.Lookup(137888));
          RoutePanel.Instance.ContentPanel.RequestRedraw(StringTable.Lookup(137888));
          return;
        }
        // A null result from ExecuteDirectTo ends the handler, leaving the map tracking state and
        // the panel untouched.
        if (RoutePanel.Instance.ExecuteDirectTo(this.currentWaypoint) == null)
        {
          return;
        }
        lorriRo.AviationMap.Instance.TrackingAirplane = true;
        AppState.Map.SetMapChanged(StringTable.Lookup(137907));
        // When the waypoint was already the active target, the panel is closed instead of being
        // refreshed.
        if (wasCurrentTarget && RoutePanel.Instance != null)
        {
          RoutePanel.Instance.Close();
          return;
        }
        RoutePanel.Instance.Refresh();
        RoutePanel.Instance.ContentCanvas.RequestRender(StringTable.Lookup(137888));
        RoutePanel.Instance.ContentPanel.RequestRedraw(StringTable.Lookup(137888));
      }
      /// <summary>
      /// Fills the control's area with its own background, or with the panel's frame style if it
      /// has none, then outlines it before the base drawing runs. The rectangle starts BorderWidth
      /// pixels in from the left and is one pixel smaller in each direction so the outline fits.
      /// For example, with Area.Left 0, width 100 and BorderWidth 1, the frame starts at 1 and is
      /// 98 wide.
      /// </summary>
      protected override void DrawFrame(Graphics g, Bitmap bitmap, int x, int y)
      {
        var frame = new Rectangle(x + this.Area.Left + RoutePanel.LayoutMetrics.BorderWidth, y + this.Area.Top, this.Area.Width - RoutePanel.LayoutMetrics.BorderWidth - 1, this.Area.Height - 1);
        if (this.Background != null)
        {
          g.FillRectangle((SolidBrush)this.Background, frame);
        }
        else
        {
          g.FillRectangle((SolidBrush)RoutePanel.FrameStyle, frame);
        }
        g.DrawRectangle((Pen)RoutePanel.Background, frame);
        base.DrawFrame(g, bitmap, x, y);
      }
      /// <summary>
      /// Sets shared drawing resources once for the type. Fonts default to the 14-point variants
      /// and are replaced by the 13-point ones on compact layouts.
      /// </summary>
      static LayoutMetrics()
      {
        RoutePanel.LayoutMetrics.highlightColor = new iColor(iColors.Green, iColors.Green);
        RoutePanel.LayoutMetrics.selectedBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Yellow_VeryPale, Color.FromArgb(32, 20, 0)));
        RoutePanel.LayoutMetrics.closeIcon = new AlphaBitmap(lorriRo.Constants.ImagesDir + StringTable.Lookup(50966), lorriRo.Constants.ImagesDir + StringTable.Lookup(132894));
        RoutePanel.LayoutMetrics.BorderWidth = 1;
        RoutePanel.LayoutMetrics.normalStyle = FontScaling.Font14Underline;
        RoutePanel.LayoutMetrics.hoverStyle = FontScaling.Font14Regular;
        RoutePanel.LayoutMetrics.detailFont = FontScaling.Font14Bold;
        if (lorriRo.Constants.IsCompactLayout)
        {
          RoutePanel.LayoutMetrics.normalStyle = FontScaling.Font13Underline;
          RoutePanel.LayoutMetrics.hoverStyle = FontScaling.Font13Regular;
          RoutePanel.LayoutMetrics.detailFont = FontScaling.Font13Bold;
        }
      }
      public delegate void TagChangedHandler(Waypoint waypoint);
      public delegate void WaypointRemovedHandler(Waypoint waypoint);
      /// <summary>
      /// Pairs an airport header with its owning control, so a later call to Forward can show that
      /// header.
      /// </summary>
      internal sealed class MarkerContext
      {
        public Airport.Header Header;
        public RoutePanel.LayoutMetrics Owner;
        internal void Forward()
        {
          this.Owner.ShowAirportHeader(this.Header);
        }
      }
    }
    /// <summary>
    /// Stores a scroll offset so Apply can add it to the content panel's viewport offset later. The
    /// offset is added each time, so applying twice shifts the view twice.
    /// </summary>
    private sealed class OffsetContext
    {
      public int Offset;
      public RoutePanel Owner;
      internal void Apply()
      {
        this.Owner.ContentPanel.ViewportOffset += this.Offset;
      }
    }
    /// <summary>
    /// Passes the stored plan change, as text, to the panel's refresh method through the singleton
    /// instance.
    /// </summary>
    private sealed class ChangeHandler
    {
      public FlightPlan.ChangeEvent Change;
      internal void Notify()
      {
        RoutePanel.Instance.RefreshAfterPlanChange(this.Change.ToString());
      }
    }
    /// <summary>
    /// Replaces a waypoint with the first result of an airport search. Procedures are unloaded and
    /// take-off end points removed before the list is edited, and procedures are reloaded
    /// afterwards.
    /// </summary>
    private sealed class AirportSearchState
    {
      public Waypoint Waypoint;
      public bool Reload;
      public RoutePanel Owner;
      internal void ApplySearchResults(NavDB.GeoSearchable.ResultsList results)
      {
        // An empty result list leaves the plan untouched.
        if (results.Count > 0)
        {
          this.Owner.RouteWaypoints.Plan.UnloadProcedures(true);
          this.Owner.RouteWaypoints._RemoveTakeOffEndPoints();
          int index = this.Waypoint.Index;
          // The old waypoint is removed at Index - 1, and the new one is inserted at that same
          // slot. The clamp keeps Index 1 at position 0. For example, Index 3 removes at 2 and
          // inserts at 2.
          int insertIndex = MathUtil.Clamp(index - 1, 0, 9999);
          var waypoint = lorriRo.FlightPlan.SelectedObjectToWaypoint(this.Owner.RouteWaypoints, results[0]);
          Log.Info(StringTable.Lookup(132622), new object[]
          {
            index,
            this.Owner.RouteWaypoints.Count,
            this.Waypoint,
            waypoint
          });
          this.Owner.RouteWaypoints.BaseRemoveAt(this.Waypoint.Index - 1);
          this.Owner.RouteWaypoints.Insert(insertIndex, waypoint);
          // Read from the replaced waypoint: each of its loaded procedures has its plate unpinned
          // before procedures are reloaded.
          Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo = this.Waypoint.AirportTypeInfo;
          if (airportInfo != null)
          {
            using (var enumerator = airportInfo.LoadedProcedures.GetEnumerator())
            {
              while (enumerator.MoveNext())
              {
                ArincDB.ILoadedProcedure procedure = enumerator.Current;
                this.Owner.RouteWaypoints.Plan.SetPlatePinning(false, procedure.Plate, true, false);
              }
            }
          }
          this.Owner.RouteWaypoints.Plan.ReloadProcedures();
          this.Owner.RouteWaypoints.UpdateRouteData();
          this.Owner.flightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, this.Waypoint));
          this.Owner.RefreshAfterPlanChange(StringTable.Lookup(132728));
          // The map is recentred on the first route point only when a reload was requested and the
          // aircraft is not in flight.
          if (this.Reload && !lorriRo.FlightPhaseManager.Instance.IsInFlight)
          {
            AppState.Map.SetModifiedCenterLocationAndClampZoom(AppState.ActiveFlightPlan.Route[0].Location, 15, 18);
          }
        }
      }
    }
    /// <summary>
    /// Inserts search results, which may be airways or single objects, ahead of the anchor
    /// waypoint.
    /// </summary>
    private sealed class AirwayLoader
    {
      public Waypoint Anchor;
      public RoutePanel Owner;
      internal void InsertAirways(NavDB.GeoSearchable.ResultsList results)
      {
        if (results.Count > 0)
        {
          Waypoint previous = this.Anchor.PreviousWaypoint;
          // Steps back over pseudo waypoints, unless they are direct-to insertions. Inserting at
          // previous.Index then places items right after that waypoint, or at the start of the
          // list if there is none.
          while (previous != null && previous.IsPseudoWaypoint && !previous.IsDirectToInsertion)
          {
            previous = previous.PreviousWaypoint;
          }
          int insertIndex = (previous != null) ? previous.Index : 0;
          foreach (var item in results)
          {
            ArincDB.AirwayDef.SearchResult airwayResult;
            if ((airwayResult = (item as ArincDB.AirwayDef.SearchResult)) != null)
            {
              // LoadToFlightPlan takes insertIndex by reference, so the following items go after
              // whatever the airway inserted. Plain results move the index on by one themselves.
              new ArincDB.Airway(this.Owner.RouteWaypoints.Plan, airwayResult.Airway).LoadToFlightPlan(ref insertIndex);
            }
            else
            {
              Waypoint waypoint = FlightPlan.SelectedObjectToWaypoint(this.Owner.RouteWaypoints, item);
              this.Owner.RouteWaypoints.Insert(insertIndex, waypoint);
              insertIndex++;
            }
          }
          this.Owner.flightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, this.Anchor));
          this.Owner.RefreshAfterPlanChange(StringTable.Lookup(132681));
        }
      }
    }
    public enum FormResult
    {
      Default,
      Manual,
      Imported,
      AviationMap,
      AirportMap
    }
  }
