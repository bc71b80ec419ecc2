/*
 * Shows the current course from StateStore as a direction, with the magnetic or true subtext. It
 * is relevant in every state, and its label text is the instrument name itself.
 */
using System;


using System.Linq;




namespace lorriRo.MapControls

{
    public class CourseInstrument : InstrumentControl

    {

	  public override string InstrumentName

	    {

		  get

		    {

			  return "CourseInstrument";

		    }

	    }



	  public override string LabelText

	    {

		  get

		    {

			  return "CourseInstrument";

		    }

	    }



	  public override bool IsRelevant

	    {

		  get

		    {

			  return true;

		    }

	    }



	  public override void GetInstrumentText(ref string text, ref string subText)

	    {

		  // The current location is passed along with the magnetic flag, just as BearingInstrument
		  // does for the bearing.
		  string courseText = Utilities.Geo.NiceDirection(AppContext.StateStore.CurrentCourse,

		                                        AppContext.StateStore.CurrentLocation,

		                                        AppContext.AppSettings.MagneticBearings);



		  text = courseText;



		  // These two lookup IDs are the same pair BearingInstrument uses, so both instruments
		  // label the reference the same way.
		  if (AppContext.AppSettings.MagneticBearings)

		    subText = StringLookup.Lookup(41643);

		  else

		    subText = StringLookup.Lookup(41638);

	    }

    }

}
