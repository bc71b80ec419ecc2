/*
 * Shows the bearing from the current position to the route's target waypoint as a direction, with
 * a subtext that depends on whether magnetic bearings are enabled. The instrument is only offered
 * while a route exists. A click runs the base handling and then hands the current target waypoint
 * to FinalNameInstrument.
 */
using System;


using System.Linq;




namespace lorriRo.MapControls

{
    public class BearingInstrument : InstrumentControl

    {



	  public override string InstrumentName

	    {

		  get

		    {

			  return "BearingInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "BRG";

		    }

	    }



	  public override bool IsRelevant

	    {

		  get

		    {

			  return AppContext.HasRoute;

		    }

	    }



	  public override void GetInstrumentText(ref string text, ref string subText)

	    {

		  if (AppContext.FlightInfo.CurrentBearing.HasValue)

		    {

			  // This uses the same formatter as CourseInstrument, but it is given the bearing to
			  // the target instead of the course.
			  text = Utilities.Geo.NiceDirection(AppContext.FlightInfo.CurrentBearing.Value,

			                           AppContext.StateStore.CurrentLocation,

			                           AppContext.AppSettings.MagneticBearings);

			  subText = AppContext.AppSettings.MagneticBearings ? StringLookup.Lookup(41643) : StringLookup.Lookup(41638);

		    }

		  else

		    {

			  // With no bearing, subText is not assigned, so the caller's value passes through
			  // unchanged.
			  text = StringLookup.Lookup(55245);

		    }

	    }



	  public override void OnClick(string reason, MapControl mapControl, int x, int y)

	    {

		  base.OnClick(reason, mapControl, x, y);

		  // This runs after the base click handling, so both take place on every click.
		  FinalNameInstrument.HandleWaypointInstrumentClick(AppContext.ActiveFlightPlan.CurrentTargetWaypoint);

	    }

    }

}
