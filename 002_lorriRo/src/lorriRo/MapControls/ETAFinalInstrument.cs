/*
 * Computes an arrival clock time to the end of the route by adding FlightInfo.TimeRemaining to
 * Time.Now, formatted as "h:mm tt" with AppContext.DateFormat. The constructor stores the newest
 * instance for ETAWaypointInstrument's relevance check. subText is never assigned here.
 */
using System;


using System.Linq;




namespace lorriRo.MapControls

{
    public class ETAFinalInstrument : InstrumentControl

    {

	

		public static ETAFinalInstrument Instance;
		
    		public ETAFinalInstrument()

			{

			Instance = this;

			}



	  public override string InstrumentName

	    {

		  get

		    {

			  return "ETAFinalInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "ETA To Final";

		    }

	    }



	  public override bool IsRelevant

	    {

		  get

		    {

			  return (AppContext.ActiveFlightPlan!=null && AppContext.ActiveFlightPlan.Route.Count>0);

		    }

	    }



	  public override void GetInstrumentText(ref string text, ref string subText)

	    {

		  if(AppContext.FlightInfo.TimeRemaining.HasValue)

		    {

			  // A remaining time equal to TimeSpan.MaxValue gets the same placeholder as a missing
			  // value. For example, 45 minutes remaining at 2:15 PM displays as 3:00 PM under an
			  // English culture.
			  if(AppContext.FlightInfo.TimeRemaining.Value < TimeSpan.MaxValue)

			      text = (Time.Now + AppContext.FlightInfo.TimeRemaining.Value).ToString("h:mm tt",AppContext.DateFormat);

			  else

			      text = StringLookup.Lookup(55245);

		    }

		  else

		      text = StringLookup.Lookup(55245);

	    }



	  public override void OnClick(string reason, MapControl mapControl, int x, int y)

	    {

		  base.OnClick(reason, mapControl, x, y);

		  // A click targets the last waypoint of the route, not the current target.
		  FinalNameInstrument.HandleWaypointInstrumentClick(AppContext.ActiveFlightPlan.Route.LastWaypoint);	// for this instrument the target is always the last waypoint

		}

	}    

}
