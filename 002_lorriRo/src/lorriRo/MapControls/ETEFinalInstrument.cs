/*
 * Shows the time remaining to the end of the route as a duration, choosing one of three formats by
 * size: hours and minutes, whole hours only, or minutes and seconds. The subtext names the format
 * that was chosen. A missing value or TimeSpan.MaxValue falls through to the placeholder text.
 */
using System;



namespace lorriRo.MapControls

{

    public class ETEFinalInstrument : InstrumentControl

    {

	
		public static ETEFinalInstrument Instance;
		
 		public ETEFinalInstrument()

			{

			Instance = this;
			}

	  public override string InstrumentName

	    {

		  get

		    {

			  return "ETEFinalInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "ETE to Final";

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

			  if(AppContext.FlightInfo.TimeRemaining.Value < TimeSpan.MaxValue)

			    {

				  TimeSpan time = AppContext.FlightInfo.TimeRemaining.Value;



				  int h=0, m=0, s=0;



				  // Any fraction of a millisecond in the TimeSpan is truncated by the cast to
				  // long.
				  Time trueTime = Time.FromMilliseconds((long)time.TotalMilliseconds);



				  if(trueTime.Milliseconds >= (60 * 60 * 1000))

				    {

					  // Example: 9,300,000 ms gives h = 2 and total minutes m = 155, and 155 % 60
					  // = 35 produces "02:35".
					  h = (int)(trueTime.Milliseconds / (60 * 60 * 1000));

					  m = (int)(trueTime.Milliseconds / (60 * 1000));

					  if(h <= 99)

					    {

						  m = m % 60;

						  text = h.ToString("00") + ":" + m.ToString("00");

						  subText = "hr:min to fnl";

						  return;

					    }

					  // Above 99 hours only the whole hour count is shown, so 120 hours displays
					  // "120" and the minutes are dropped.
					  text = h.ToString();

					  subText = "hrs to final";

					  return;

				    }



				  m = (int)(trueTime.Milliseconds / (60 * 1000));

				  // The whole minutes are removed so that only the seconds remain; 754,000 ms
				  // gives m = 12, leaving 34,000, which displays as "12:34".
				  trueTime.Milliseconds -= m * 60 * 1000;

				  s = (int)(trueTime.Milliseconds / 1000);

				  text = m.ToString("00") + ":" + s.ToString("00");

				  subText = "min:sec to fnl";

				  return;

			    }

		    }

		  // This is reached only without a usable value, and subText is then left as the caller
		  // passed it.
		  text = StringLookup.Lookup(55245);

	    }



	  public override void OnClick(string reason, MapControl mapControl, int x, int y)

	    {

		  base.OnClick(reason, mapControl, x, y);

		  FinalNameInstrument.HandleWaypointInstrumentClick(AppContext.ActiveFlightPlan.Route.LastWaypoint);	// for this instrument the target is always the last waypoint

	    }

    }

}
