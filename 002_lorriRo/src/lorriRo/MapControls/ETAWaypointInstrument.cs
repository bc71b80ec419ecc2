/*
 * Shows the clock time of arrival at the next waypoint, computed as Time.Now plus
 * FlightInfo.TimeToNextWaypoint. Relevance goes through
 * WaypointNameInstrument.IsWaypointInstrRelevant, paired with ETAFinalInstrument.Instance, in the
 * same way DistWaypointInstrument pairs with DistFinalInstrument. Clicks and the options hook
 * behave as they do in DistWaypointInstrument.
 */
using System;


using System.Linq;




namespace lorriRo.MapControls

{
    public class ETAWaypointInstrument : InstrumentControl

    {



	  /// <summary>
	  /// This is per-instance ref storage for IsWaypointInstrRelevant and is kept separate from the
	  /// distance instrument's copy.
	  /// </summary>
	  bool lastDestinationWasLandingWaypoint = false;

	  Time lastDestinationChange;



	  public override string InstrumentName

	    {

		  get

		    {

			  return "ETAWaypointInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "ETA To Waypoint";

		    }

	    }



	  public override bool IsRelevant

	    {

		  get

		    {

			  return WaypointNameInstrument.IsWaypointInstrRelevant(this, ETAFinalInstrument.Instance, ref lastDestinationWasLandingWaypoint, ref lastDestinationChange);

		    }

	    }



	  public override void GetInstrumentText(ref string text, ref string subText)

	    {

		  if(AppContext.FlightInfo.TimeToNextWaypoint.HasValue)

		    {

			  // TimeSpan.MaxValue is shown as the placeholder, not as a clock time. For example,
			  // 20 minutes to the waypoint at 9:50 AM displays 10:10 AM.
			  if(AppContext.FlightInfo.TimeToNextWaypoint.Value < TimeSpan.MaxValue)

				text = (Time.Now + AppContext.FlightInfo.TimeToNextWaypoint.Value).ToString("h:mm tt",AppContext.DateFormat);

			  else

				text = StringLookup.Lookup(55245);

		    }

		  else

			text = StringLookup.Lookup(55245);

	    }



	  public override void OnClick(string reason, MapControl mapControl, int x, int y)

	    {

		  base.OnClick(reason, mapControl, x, y);

		  FinalNameInstrument.HandleWaypointInstrumentClick(AppContext.ActiveFlightPlan.CurrentTargetWaypoint);

	    }



	  public override void InitializeControl()

	    {

		  // The hook is assigned before the base initialization runs.
		  ShowOptions = OnShowOptions;

		  base.InitializeControl();

	    }



	  void OnShowOptions(System.Drawing.Point point)

	    {

		  WaypointNameInstrument.SetWaypointInstrConfig(this);

	    }

    }

}
