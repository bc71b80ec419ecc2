/*
 * Shows the aircraft position as latitude and longitude in minutes format, or --- when there is no
 * location; a click opens the custom location editor seeded with that position.
 */
using System.Drawing;

namespace lorriRo.MapControls
{
    public class CurrentLocationInstrument : InstrumentControl
    {
        public CurrentLocationInstrument()
        {
            // Marked clickable because a click opens the location editor.
            Clickable = true;
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            var location = AppState.AircraftStatus.Location;
            switch (location.IsNull ? 0 : 1)
            {
                case 0:
                    text = "---";
                    return;
            }

            var size = this.Size;
            // Instruments narrower than 120 pass 0 to the formatters and wider ones pass 2, so a
            // control 100 wide gets the shorter text.
            switch (size.Width >= 120 ? 1 : 0)
            {
                case 0:
                    text = location.ToLatMinutesStringNoSpaces(0) + " " + location.ToLonMinutesStringNoSpaces(0);
                    break;
                case 1:
                    text = location.ToLatMinutesStringNoSpaces(2) + " " + location.ToLonMinutesStringNoSpaces(2);
                    break;
            }
        }

        public override bool IsRelevant
        {
            get { return true; }
        }

        public override string InstrumentName
        {
            get { return "Navigation (LAT/LON)"; }
        }

        public override string LabelText
        {
            get { return "POSITION"; }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            // Passes the location itself rather than the formatted text shown.
            AppServices.AppSettings.ShowCustomLocationEditor(null, AppState.AircraftStatus.Location, null, null, false);
        }
    }
}
