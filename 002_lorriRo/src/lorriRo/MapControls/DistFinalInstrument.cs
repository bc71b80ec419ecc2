/*
 * Shows the distance remaining to the end of the active flight plan, and it is relevant only while
 * that plan has at least one route entry. The constructor publishes the newest instance, which
 * DistWaypointInstrument passes as its paired final instrument when deciding relevance.
 */
using System;




namespace lorriRo.MapControls

{
    public  class DistFinalInstrument : InstrumentControl

    {

	
		/// <summary>
		/// Holds the most recently constructed instance, and it stays null until one is built.
		/// </summary>
		public static DistFinalInstrument Instance;
		
		  public DistFinalInstrument()

			{

			Instance = this;

			}



	  public override string InstrumentName

	    {

		  get

		    {

			  return "DistFinalInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "Dist to Final";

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

		  // Both text and subText are overwritten through GetText's out parameters.
		  AppContext.FlightInfo.DistanceRemaining.GetText(out text, out subText, true, false);

	    }



	  public override void OnClick(string reason, MapControl mapControl, int x, int y)

	    {

		  base.OnClick(reason, mapControl, x, y);

		  FinalNameInstrument.HandleWaypointInstrumentClick(AppContext.ActiveFlightPlan.Route.LastWaypoint);	// for this instrument the target is always the last waypoint
	    }

    }

}
