/*
 * Counts down the seconds to the active flight plan's next turn and shows them with "sec" as
 * subText. IsRelevant drives the update through UpdateTurnTimer, which runs at most once per
 * second, so the text reflects the last update. Static fields hold the countdown and relevance
 * flags for other code to read. The timer becomes relevant under 60 s and super relevant under 30
 * s. When the turn is reached after being relevant, a 4 s hold keeps it relevant before it clears.
 */
using System.Drawing.Drawing2D;
using lorriRo.Adsb;
using lorriRo.Alerting;

namespace lorriRo.MapControls
{
    public class TurnTimerInstrument : InstrumentControl
    {
        //--------------------------------------------------------------------------------------------
        //
        public static int SecondsTilTurn = -1;

        //--------------------------------------------------------------------------------------------
        //
        private static Time sCheckEachTimeMarginIsRefreshed;

        //--------------------------------------------------------------------------------------------
        //
        public override void GetInstrumentText(ref string text, ref string subText)  // OVERRIDE
        {
            GetTurnTimerText(ref text, ref subText);
        }


        //--------------------------------------------------------------------------------------------
        //
        public static void GetTurnTimerText(ref string text, ref string subText)
        {
            if (SecondsTilTurn <= 0)
            {
                text = "IF";
                return;
            }

            // For example, 42 gives "TURN TIMER 42".
            text = "TURN TIMER" + " " + SecondsTilTurn.ToString("##0");

            subText = "sec";
        }


        //--------------------------------------------------------------------------------------------
        //
        public static bool IsTurnTimerRelevant;
        public static bool IsTurnTimerSuperRelevant;

        //--------------------------------------------------------------------------------------------
        //
        private static bool sWasTurnTimerRelevant = false;


        //--------------------------------------------------------------------------------------------
        //
        protected override bool _IsFlickering()
        {
            return true;
        }


        //--------------------------------------------------------------------------------------------
        // OVERRIDEs:
        //
        public override string InstrumentName
        {
            get 
            { 
                return "TURN TIMER";
            }
        }

        public override string LabelText
        {
            get
            { 
                return "TURN TIMER";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                UpdateTurnTimer();

                return IsTurnTimerRelevant;
            }
        }


        //--------------------------------------------------------------------------------------------
        //
        public static void UpdateTurnTimer()
        {
            // Throttles recomputation to once per 1000 ms of application time.
            if(Time.ApplicationTime < sCheckEachTimeMarginIsRefreshed)
                return;

            sCheckEachTimeMarginIsRefreshed = Time.ApplicationTime + Time.FromMilliseconds( 1000 );

            _UpdateTurnTimer();
        }

        //--------------------------------------------------------------------------------------------
        //
        private static void _UpdateTurnTimer()
        {
            // During the post-turn hold, relevance lasts until the hold time passes.
            // SecondsTilTurn is not updated, so it stays 0 and the text reads "IF".
            if (sTurnTimerTimeSet.IsValid)
            {
                IsTurnTimerRelevant = (Time.ApplicationTime < sTurnTimerTimeSet);

                if (!IsTurnTimerRelevant)
                {
                    IsTurnTimerSuperRelevant = false;

                    sTurnTimerTimeSet = Time.Null;
                }
            }
            else
            {
                Time timeToStartNextTurn = AppState.ActiveFlightPlan.TimeToStartNextTurn;
                // A null turn time resets every flag and the countdown.
                if (timeToStartNextTurn.IsNull)
                {
                    IsTurnTimerRelevant = false;
                    SecondsTilTurn = -1;
                    IsTurnTimerSuperRelevant = false;
                }
                else
                {
                    // Truncates toward zero: 59.9 s gives 59, and 0.5 s gives 0, which counts as
                    // reached.
                    SecondsTilTurn = (int)(((timeToStartNextTurn - Time.ApplicationTime).Milliseconds / 1000));

                    if (SecondsTilTurn <= 0)
                    {
                        SecondsTilTurn = 0;

                        // The first update at or past the turn while previously relevant starts a
                        // 4 s hold and leaves the relevance flags true.
                        if (sWasTurnTimerRelevant)
                        {
                            sWasTurnTimerRelevant = false;
                            sTurnTimerTimeSet = Time.ApplicationTime + Time.FromSeconds(4);
                            return;
                        }

                        IsTurnTimerRelevant = false;
                        IsTurnTimerSuperRelevant = false;
                        return;
                    }

                    // For example, 45 s is relevant but not super relevant, while 20 s is both.
                    // The result is remembered for the hold check.
                    IsTurnTimerRelevant = (SecondsTilTurn < 60);

                    IsTurnTimerSuperRelevant = (SecondsTilTurn < 30);

                    sWasTurnTimerRelevant = IsTurnTimerRelevant;
                }
            }
        }

        //--------------------------------------------------------------------------------------------
        //
        private static Time sTurnTimerTimeSet = Time.Null;
    } // class
} // ns
