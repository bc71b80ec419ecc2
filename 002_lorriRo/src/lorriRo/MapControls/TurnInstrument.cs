/*
 * Shows the current turn in whole degrees with an L or R suffix. When flying nearly straight, it
 * shows the turn timer's text instead while that timer reports itself highly relevant, and it
 * flickers once the flight is past taxiing.
 */
using System;


namespace lorriRo.MapControls
{
    public class TurnInstrument : InstrumentControl
    {
        int _Degrees;
		#region InstrumentControl Members

        /// <summary>
        /// Holds the time until which the turn-timer view is kept; Time.Null means it is inactive.
        /// </summary>
        Time _IndicateTurnTimer;
        bool _Flashed;

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            int degrees;
            if (!AppState.FlightInfo.Turn.IsNull)
            {
                _Degrees = (int)Math.Round(AppState.FlightInfo.Turn.Degrees);
                degrees = Math.Abs(_Degrees);

                // Once the timer view has started, a valid hold time keeps it in place even at 4
                // degrees or more.
                if (degrees < 4 || _IndicateTurnTimer.IsValid)
                {
                    TurnTimerInstrument.UpdateTurnTimer();
                    if (TurnTimerInstrument.IsTurnTimerSuperRelevant)
                    {
                        TurnTimerInstrument.GetTurnTimerText(ref text, ref subText);
                        _Flashed = true;
                        // Under 5 degrees, or within 10 seconds of the turn, the hold is pushed 3
                        // seconds ahead; otherwise it is cleared only after it has run out.
                        if (degrees < 5 || TurnTimerInstrument.SecondsTilTurn <= 10)
                        {
                            _IndicateTurnTimer = Time.ApplicationTime + Time.FromMilliseconds(3000);
                        }
                        else if (Time.ApplicationTime > _IndicateTurnTimer)
                        {
                            _IndicateTurnTimer = Time.Null;
                        }
                        return;
                    }
                    _IndicateTurnTimer = Time.Null;
                }

                // Example: a turn of -12.4 rounds to -12 and gives "12°L"; a zero turn gets no
                // letter.
                text = degrees.ToString("0.") + "°";
                if (_Degrees < 0)
                {
                    text = text + "L";
                }
                else if (_Degrees > 0)
                {
                    text = text + "R";
                }
                _Flashed = degrees >= 5;
                return;
            }
            _Flashed = false;
            _Degrees = 0;
            text = Strings.DashDash;
        }

        protected override bool _IsFlickering()
        {
            // Relies on FlightPhase ordering: phases up to and including taxiing to the holding
            // point never flicker.
            if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.TaxiingToHoldingPointing)
            {
                return false;
            }
            return this._Flashed;
        }

        public override string InstrumentName
        {
            get { return "turn"; }
        }

        public override string LabelText
        {
            get { return "Turn"; }
        }
        public override bool IsRelevant
        {
            get
            {
                return AppState.ActiveFlightPlan != null && AppState.ActiveFlightPlan.Route.Count > 0;
            }
        }

        #endregion
    }
}
