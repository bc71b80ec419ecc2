/*
 * Shows the distance to the next waypoint. Relevance is decided by
 * WaypointNameInstrument.IsWaypointInstrRelevant, which receives this instrument,
 * DistFinalInstrument.Instance, and two per-instance fields by reference. Clicks target the
 * current waypoint, and the options hook opens the shared waypoint-instrument configuration.
 */
using System;




using System.Drawing;



namespace lorriRo.MapControls

{
    public class DistWaypointInstrument : InstrumentControl

    {



	  /// <summary>
	  /// These two fields are storage passed by ref to IsWaypointInstrRelevant, so whatever it
	  /// records persists across relevance checks on this instance.
	  /// </summary>
	  bool lastDestinationWasLandingWaypoint = false;

	  Time lastDestinationChange;



	  public override string InstrumentName

	    {

		  get

		    {

			  return "DistWaypointInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "Dist to Waypoint";

		    }

	    }



	  public override bool IsRelevant

	    {

		  get

		    {

			  return WaypointNameInstrument.IsWaypointInstrRelevant(this, DistFinalInstrument.Instance, ref lastDestinationWasLandingWaypoint, ref lastDestinationChange);

		    }

	    }



	  public override void GetInstrumentText(ref string text, ref string subText)

	    {

		  AppContext.FlightInfo.DistanceToNextWaypoint.GetText(out text, out subText, true, false);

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



	  /// <summary>
	  /// The click point is ignored, and only the instrument itself is passed on.
	  /// </summary>
	  void OnShowOptions(System.Drawing.Point point)

	    {

		  WaypointNameInstrument.SetWaypointInstrConfig(this);

	    }

    }

}
