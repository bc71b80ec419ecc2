/*
 * Reads a TAF weather forecast one character at a time with a hand-written finite state machine.
 * ParseReport walks the text. Transition maps the current state and character to a packed step.
 * RunActions then runs the action list that the step points to in CodeTable, and those actions
 * call per-group handlers such as ParseWind or ParseClouds. Go packs each step with the next state
 * in the low 8 bits and a CodeTable offset above them, so every state number must stay below 256.
 * The machine starts in state 1 and stops at the end of the text or on the first character no
 * state accepts; after '=' it accepts only blanks.
 */
using lorriRo.Data;

namespace lorriRo
{
    public partial class Weather
    {
        public partial class Taf : IDataFileItem<Taf.Stub, Taf>, IHasBoundingRegion, IHasByteSize
        {
            /// <summary>
            /// Ragel state machine based parser.
            /// </summary>
            public partial class Parser
            {
                /// <summary>
                /// Drives the machine over text. In this method tokenCount holds the current state,
                /// segmentEnd is the index of the character being read and tokenStart is the
                /// exclusive end, so each character from text[0] onward is read at most once. A
                /// null text throws at text.Length, and an empty text returns before anything is
                /// read.
                /// </summary>
                private void ParseReport(string text)
                {
                    // Every cursor field is cleared first, so positions left by an earlier report
                    // can't carry over into this one.
                    segmentStart = tokenCount = tokenLength = tokenStart = segmentEnd = 0;
                    tokenStart = text.Length;
                    remainingText = text;
                    // State 1 is the start state. State 0 is reserved for rejection, which is why
                    // the loop treats it as the signal to stop.
                    tokenCount = 1;
                    // With empty text, segmentEnd and tokenStart are both 0, so the indexer below
                    // is never reached.
                    if (segmentEnd == tokenStart || tokenCount == 0)
                        return;
                    while (true)
                    {
                        // Actions for a transition run before segmentEnd advances, so any handler
                        // sees segmentEnd on the character that fired it. For "TAF KJFK " the
                        // blank at index 8 yields Go(6, 3), so offset 3 runs while segmentEnd is
                        // 8.
                        int step = Transition(tokenCount, remainingText[segmentEnd]);
                        // This reverses Go: the low 8 bits are the next state. Go(6, 3) is 774,
                        // and 774 & 0xFF is 6.
                        tokenCount = step & 0xFF;
                        // The bits above the state are the CodeTable offset, so 774 >> 8 is 3. An
                        // offset of 0 means the transition has no actions.
                        int actionOffset = step >> 8;
                        if (actionOffset != 0)
                            RunActions(actionOffset);
                        // Reaching the end of the text is not treated as an error. However, a last
                        // group with no blank or '=' after it never gets its closing transition:
                        // "TAF KJFK" stops in state 5 and offset 3 never fires.
                        if (tokenCount == 0 || ++segmentEnd == tokenStart)
                            return;
                    }
                }

                /// <summary>
                /// Runs the action list stored in the code table at the given offset.
                /// The first entry is the number of actions that follow.
                /// </summary>
                private void RunActions(int offset)
                {
                    // The list length comes first, and offset moves past it, so exactly count
                    // codes are read after it. A code outside 0 to 15 matches no case and does
                    // nothing, but offset still moves on.
                    int count = CodeTable[offset++];
                    while (count-- > 0)
                    {
                        // Codes run in table order within one transition, so anything an earlier
                        // code sets, such as segmentStart from code 0, is already in place when
                        // later codes run.
                        switch (CodeTable[offset++])
                        {
                            case 0:
                                // This records the index of the character whose transition fired
                                // this list. segmentEnd has not yet advanced past that character.
                                segmentStart = segmentEnd;
                                break;
                            case 1:
                                // Every code except 0, 11, 12, 14 and 15 passes GetSegment() to
                                // one group handler, evaluated with the cursor as it stands at
                                // this point.
                                SetAirportId(GetSegment());
                                break;
                            case 2:
                                ParseValidPeriod(GetSegment());
                                break;
                            case 3:
                                SetFromDateTime(GetSegment());
                                break;
                            case 4:
                                ParseWind(GetSegment());
                                break;
                            case 5:
                                ParseVisibility(GetSegment());
                                break;
                            case 6:
                                ParseWeather(GetSegment());
                                break;
                            case 7:
                                ParseClouds(GetSegment());
                                break;
                            case 8:
                                ParseChangePrefix(GetSegment());
                                break;
                            case 9:
                                ParseTemperature(GetSegment());
                                break;
                            case 10:
                                ParseAltimeter(GetSegment());
                                break;
                            case 11:
                                // Codes 11, 12, 14 and 15 call their handler with no argument, so
                                // GetSegment is not evaluated for them.
                                StartFromGroup();
                                break;
                            case 12:
                                StartBecoming();
                                break;
                            case 13:
                                ParseProbability(GetSegment());
                                break;
                            case 14:
                                StartTemporaryChange();
                                break;
                            case 15:
                                StartTemporaryChangeAlternate();
                                break;
                        }
                    }
                }

                /// <summary>
                /// Packs the next state with the code table offset of the actions to run.
                /// </summary>
                private static int Go(int state, int actionOffset)
                {
                    // The state is ORed in without shifting, so it must stay below 256 or it would
                    // spill into the offset bits; the highest state used is 224. Example: Go(224,
                    // 13) is 224 | 3328 = 3552.
                    return state | (actionOffset << 8);
                }

                private static bool IsBlank(char ch)
                {
                    // Accepts space and the ASCII controls from tab to carriage return: tab, line
                    // feed, vertical tab, form feed and carriage return. Line breaks inside a
                    // report therefore separate groups just as spaces do.
                    return ch == ' ' || (ch >= '\t' && ch <= '\r');
                }

                private static bool IsDigit(char ch)
                {
                    // Only ASCII '0' to '9' are accepted, unlike char.IsDigit, which also accepts
                    // other Unicode decimal digits.
                    return ch >= '0' && ch <= '9';
                }

                private static bool IsLetter(char ch)
                {
                    // Accepts ASCII letters of either case, but only the identifier states use
                    // this test. Every other letter check compares against an uppercase character,
                    // so lowercase text such as "bkn" is rejected there.
                    return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
                }

                /// <summary>
                /// Transition out of a state that starts a new group of the forecast.
                /// </summary>
                private static int NextGroup(char ch, int blankState, int pStep, int vStep, int digitStep)
                {
                    // Called from states 6, 10, 41, 60 and 215, which differ only in their blank
                    // loop and where P, V and a leading digit go; callers pass those three steps
                    // already packed. Every letter case returns a step with offset 1. '+' and '-'
                    // open a weather code, and anything else, including '=', returns 0.
                    switch (ch)
                    {
                        case '+':
                        case '-':
                            // After '+' or '-', state 7 reads exactly one weather code through
                            // NextWeather: "-RA" goes '-' to 7, 'R' to 165 and 'A' to 9.
                            return Go(7, 1);
                        // 'B' stays open in state 141 until the next letter: BC, BL and BR are
                        // weather, BE continues BECMG and BK continues BKN.
                        case 'B': return Go(141, 1);
                        case 'D': return Go(149, 1);
                        // 'F' splits in 150 into weather (FC, FG, FU, FZ), FEW through 151, or FM
                        // through 73.
                        case 'F': return Go(150, 1);
                        case 'G': return Go(152, 1);
                        case 'H': return Go(153, 1);
                        case 'I': return Go(154, 1);
                        case 'M': return Go(155, 1);
                        case 'N': return Go(156, 1);
                        case 'O': return Go(158, 1);
                        // P and V depend on the caller. States 6, 41 and 215 pass 196, which
                        // allows VRB wind, while 10 and 60 pass 174, which does not. 160 and 206
                        // both read visibility with a P prefix, but 160 ends back in 10 and 206
                        // ends in 18.
                        case 'P': return pStep;
                        case 'Q': return Go(102, 1);
                        case 'R': return Go(165, 1);
                        case 'S': return Go(170, 1);
                        case 'T': return Go(173, 1);
                        case 'U': return Go(168, 1);
                        case 'V': return vStep;
                        case 'W': return Go(175, 1);
                    }
                    // A leading digit may begin wind, visibility, a period or a time, so each
                    // caller sends it into its own digit-counting chain.
                    if (IsDigit(ch))
                        return digitStep;
                    // Extra blanks between groups loop in the caller's own state and run no
                    // actions.
                    if (IsBlank(ch))
                        return blankState;
                    return 0;
                }

                /// <summary>
                /// Transition into the weather phenomenon codes.
                /// </summary>
                private static int NextWeather(char ch)
                {
                    // Returns bare states with no offsets, so several two-letter codes written
                    // together form one group. Only the closing blank or '=' in state 9 or 162
                    // fires offset 13. B, F, P, S, T and V go to states that accept weather codes
                    // only, so "-SHRA" can't turn into SCT or TEMPO partway through. N, O, Q, W
                    // and digits give 0.
                    switch (ch)
                    {
                        case 'B': return 8;
                        case 'D': return 149;
                        case 'F': return 163;
                        case 'G': return 152;
                        case 'H': return 153;
                        case 'I': return 154;
                        case 'M': return 155;
                        case 'P': return 164;
                        case 'R': return 165;
                        case 'S': return 166;
                        case 'T': return 167;
                        case 'U': return 168;
                        case 'V': return 169;
                    }
                    return 0;
                }

                /// <summary>
                /// Returns the next state for a character, packed with an action offset
                /// when actions have to run. 0 means the input is not accepted.
                /// </summary>
                private static int Transition(int state, char ch)
                {
                    // Each case is one state. Any break falls through to return 0, which rejects
                    // the character and stops ParseReport.
                    switch (state)
                    {
                        // Leading blanks are skipped. A 'T' is first tried as the start of a "TAF"
                        // header in state 220 before being read as an identifier letter.
                        case 1:
                            if (IsBlank(ch)) return 1;
                            if (ch == 'T') return Go(220, 1);
                            if (IsLetter(ch)) return Go(2, 1);
                            break;
                        // States 2 to 5 count the four identifier letters. "KJFK " runs 2, 3, 4, 5
                        // and then Go(6, 3) on the blank.
                        case 2:
                            if (IsLetter(ch)) return 3;
                            break;
                        case 3:
                            if (IsLetter(ch)) return 4;
                            break;
                        case 4:
                            if (IsLetter(ch)) return 5;
                            break;
                        case 5:
                            // After the fourth letter only a blank or '=' is accepted, so a fifth
                            // letter is rejected. Both carry offset 3, and '=' also ends the
                            // report in 224.
                            if (IsBlank(ch)) return Go(6, 3);
                            if (ch == '=') return Go(224, 3);
                            break;
                        case 6:
                            // This is the first group after the identifier.
                            return NextGroup(ch, 6, Go(160, 1), Go(196, 1), Go(208, 1));
                        case 7:
                            return NextWeather(ch);
                        case 8:
                            if (ch == 'C' || ch == 'L' || ch == 'R') return 9;
                            break;
                        // A complete two-letter weather code. Another code may follow directly, so
                        // "TSRA" passes 173, 9, 165 and 9. The closing blank fires offset 13 and
                        // moves to state 10.
                        case 9:
                            if (IsBlank(ch)) return Go(10, 13);
                            if (ch == '=') return Go(224, 13);
                            return NextWeather(ch);
                        case 10:
                            // After a weather group, P goes to 206 and a digit to 11. Their
                            // visibility chains end in state 18 rather than 10.
                            return NextGroup(ch, 10, Go(206, 1), Go(174, 1), Go(11, 1));
                        case 11:
                            // Visibility after weather: "1/2SM" runs 11, 14, 15, 16, 17 and "1
                            // 1/2SM" detours through 12 and 13. "9999" runs 11, 203, 204, 205.
                            // Each ends on Go(18, 11) at the next blank.
                            switch (ch)
                            {
                                case '/': return 14;
                                case 'S': return 16;
                                case 'X': return 65;
                            }
                            if (IsDigit(ch)) return 203;
                            if (IsBlank(ch)) return 12;
                            break;
                        case 12:
                            if (IsBlank(ch)) return 12;
                            if (IsDigit(ch)) return 13;
                            break;
                        case 13:
                            if (ch == '/') return 14;
                            break;
                        case 14:
                            if (IsDigit(ch)) return 15;
                            break;
                        case 15:
                            if (ch == 'S') return 16;
                            break;
                        case 16:
                            if (ch == 'M') return 17;
                            break;
                        case 17:
                            if (IsBlank(ch)) return Go(18, 11);
                            if (ch == '=') return Go(224, 11);
                            break;
                        // State 18 takes cloud layers and the groups that follow them, but no
                        // weather codes. A leading digit fires offset 1 and enters state 19.
                        case 18:
                            switch (ch)
                            {
                                case 'B': return Go(199, 1);
                                case 'F': return Go(200, 1);
                                case 'N': return Go(156, 1);
                                case 'O': return Go(158, 1);
                                // Here 'P' can only continue PROB, and unlike the other letters in
                                // this state it fires no offset.
                                case 'P': return 80;
                                case 'Q': return Go(102, 1);
                                case 'S': return Go(201, 1);
                                case 'T': return Go(110, 1);
                                case 'V': return Go(202, 1);
                                case 'W': return Go(175, 1);
                            }
                            // States 19 to 24 count six digits, with an 'X' after the first digit
                            // switching to 65. "123456 " runs 19 through 24 and then Go(25, 17) on
                            // the blank.
                            if (IsDigit(ch)) return Go(19, 1);
                            if (IsBlank(ch)) return 18;
                            break;
                        case 19:
                            if (ch == 'X') return 65;
                            if (IsDigit(ch)) return 20;
                            break;
                        case 20:
                            if (IsDigit(ch)) return 21;
                            break;
                        case 21:
                            if (IsDigit(ch)) return 22;
                            break;
                        case 22:
                            if (IsDigit(ch)) return 23;
                            break;
                        case 23:
                            if (IsDigit(ch)) return 24;
                            break;
                        case 24:
                            if (IsBlank(ch)) return Go(25, 17);
                            if (ch == '=') return Go(224, 17);
                            break;
                        case 25:
                            // After a six-digit group only BECMG, FM, PROB, QNH, a T group, WND or
                            // another six-digit group may follow. 'B' goes straight to 26, so BKN
                            // is not possible here.
                            switch (ch)
                            {
                                case 'B': return 26;
                                case 'F': return 72;
                                case 'P': return 80;
                                case 'Q': return Go(102, 1);
                                case 'T': return Go(110, 1);
                                case 'W': return 121;
                            }
                            if (IsDigit(ch)) return Go(19, 1);
                            if (IsBlank(ch)) return 25;
                            break;
                        case 26:
                            // States 26 to 30 spell the rest of BECMG. Its blank fires nothing;
                            // instead, the first digit of its period fires offset 33.
                            if (ch == 'E') return 27;
                            break;
                        case 27:
                            if (ch == 'C') return 28;
                            break;
                        case 28:
                            if (ch == 'M') return 29;
                            break;
                        case 29:
                            if (ch == 'G') return 30;
                            break;
                        case 30:
                            if (IsBlank(ch)) return 31;
                            break;
                        case 31:
                            if (IsBlank(ch)) return 31;
                            if (IsDigit(ch)) return Go(32, 33);
                            break;
                        // States 32 to 35 finish a start time for BECMG and TEMPO, and 36 to 40
                        // finish the part after '/'. The valid period also enters 36, from 211 or
                        // 219. "BECMG 1012/1014 " runs 31, 32 to 35, 36 to 40.
                        case 32:
                            if (IsDigit(ch)) return 33;
                            break;
                        case 33:
                            if (IsDigit(ch)) return 34;
                            break;
                        case 34:
                            if (IsDigit(ch)) return 35;
                            break;
                        case 35:
                            if (ch == '/') return 36;
                            break;
                        case 36:
                            if (IsDigit(ch)) return 37;
                            break;
                        case 37:
                            if (IsDigit(ch)) return 38;
                            break;
                        case 38:
                            if (IsDigit(ch)) return 39;
                            break;
                        case 39:
                            if (IsDigit(ch)) return 40;
                            break;
                        case 40:
                            // The blank or '=' after any of these periods fires offset 5, so all
                            // period forms share it. The blank then returns to 41.
                            if (IsBlank(ch)) return Go(41, 5);
                            if (ch == '=') return Go(224, 5);
                            break;
                        case 41:
                            // This state starts a group after a period, an FM time or a PROB
                            // period. Its digit chain from 42 covers wind, statute-mile visibility
                            // and four- or six-digit groups.
                            return NextGroup(ch, 41, Go(160, 1), Go(196, 1), Go(42, 1));
                        case 42:
                            // '/' or 'S' right after the first digit means fractional or
                            // whole-mile visibility. A blank means a mixed number such as "1
                            // 1/2SM", which continues in 43.
                            switch (ch)
                            {
                                case '/': return 45;
                                case 'S': return 47;
                                case 'X': return 65;
                            }
                            if (IsDigit(ch)) return 49;
                            if (IsBlank(ch)) return 43;
                            break;
                        case 43:
                            if (IsBlank(ch)) return 43;
                            if (IsDigit(ch)) return 44;
                            break;
                        case 44:
                            if (ch == '/') return 45;
                            break;
                        case 45:
                            if (IsDigit(ch)) return 46;
                            break;
                        case 46:
                            if (ch == 'S') return 47;
                            break;
                        case 47:
                            if (ch == 'M') return 48;
                            break;
                        case 48:
                            // A finished SM visibility fires offset 11 and goes to state 10, the
                            // same state reached after weather.
                            if (IsBlank(ch)) return Go(10, 11);
                            if (ch == '=') return Go(224, 11);
                            break;
                        case 49:
                            // After the fourth digit, state 51 decides by the fifth character. A
                            // blank makes a four-digit group ending on Go(10, 11), while 'G' or
                            // 'K' makes wind. "22015KT " runs 42, 49, 50, 51, 52, 57, 59 and then
                            // Go(60, 9).
                            if (IsDigit(ch)) return 50;
                            break;
                        case 50:
                            if (IsDigit(ch)) return 51;
                            break;
                        case 51:
                            if (IsBlank(ch)) return Go(10, 11);
                            if (ch == '=') return Go(224, 11);
                            if (ch == 'G') return 55;
                            if (ch == 'K') return 57;
                            if (IsDigit(ch)) return 52;
                            break;
                        case 52:
                            if (ch == 'G') return 55;
                            if (ch == 'K') return 57;
                            if (IsDigit(ch)) return 53;
                            break;
                        case 53:
                            // A blank after six digits fires offset 17, as in states 24 and 69,
                            // and moves to 25. A seventh digit commits to wind in 54, which then
                            // accepts any number of further digits.
                            if (IsBlank(ch)) return Go(25, 17);
                            if (ch == '=') return Go(224, 17);
                            if (ch == 'G') return 55;
                            if (ch == 'K') return 57;
                            if (IsDigit(ch)) return 54;
                            break;
                        case 54:
                            if (ch == 'G') return 55;
                            if (ch == 'K') return 57;
                            if (IsDigit(ch)) return 54;
                            break;
                        case 55:
                            // After 'G', the gust digits loop in 56 until 'K'.
                            if (IsDigit(ch)) return 56;
                            break;
                        case 56:
                            if (ch == 'K') return 57;
                            if (IsDigit(ch)) return 56;
                            break;
                        case 57:
                            // The unit is KT or KMH, and both end in state 59.
                            if (ch == 'M') return 58;
                            if (ch == 'T') return 59;
                            break;
                        case 58:
                            if (ch == 'H') return 59;
                            break;
                        case 59:
                            // The blank after the unit fires offset 9. None of the wind group's
                            // own characters ran any actions.
                            if (IsBlank(ch)) return Go(60, 9);
                            if (ch == '=') return Go(224, 9);
                            break;
                        case 60:
                            // After wind, V goes to 174 so VRB is not offered again, and digits
                            // use the shorter chain starting at 61.
                            return NextGroup(ch, 60, Go(160, 1), Go(174, 1), Go(61, 1));
                        case 61:
                            switch (ch)
                            {
                                case '/': return 45;
                                case 'S': return 47;
                                case 'X': return 65;
                            }
                            // Like 42, except a second digit goes to 62. After four digits a blank
                            // gives Go(10, 11), and a fifth digit joins the six-digit chain at 23,
                            // so a second wind group can't be read here.
                            if (IsDigit(ch)) return 62;
                            if (IsBlank(ch)) return 43;
                            break;
                        case 62:
                            if (IsDigit(ch)) return 63;
                            break;
                        case 63:
                            if (IsDigit(ch)) return 64;
                            break;
                        case 64:
                            if (IsBlank(ch)) return Go(10, 11);
                            if (ch == '=') return Go(224, 11);
                            if (IsDigit(ch)) return 23;
                            break;
                        case 65:
                            // After 'X', four digits and a blank fire offset 17 and move to state
                            // 70.
                            if (IsDigit(ch)) return 66;
                            break;
                        case 66:
                            if (IsDigit(ch)) return 67;
                            break;
                        case 67:
                            if (IsDigit(ch)) return 68;
                            break;
                        case 68:
                            if (IsDigit(ch)) return 69;
                            break;
                        case 69:
                            if (IsBlank(ch)) return Go(70, 17);
                            if (ch == '=') return Go(224, 17);
                            break;
                        case 70:
                            // Like state 25, except a leading digit fires offset 1 and must be
                            // followed by 'X' in 71.
                            switch (ch)
                            {
                                case 'B': return 26;
                                case 'F': return 72;
                                case 'P': return 80;
                                case 'Q': return Go(102, 1);
                                case 'T': return Go(110, 1);
                                case 'W': return 121;
                            }
                            if (IsDigit(ch)) return Go(71, 1);
                            if (IsBlank(ch)) return 70;
                            break;
                        case 71:
                            if (ch == 'X') return 65;
                            break;
                        case 72:
                            // FM is followed by six digits. The first digit fires offset 30 and
                            // the blank after the sixth fires offset 7, returning to 41. "FM101200
                            // " runs 73, 74 to 79 and then Go(41, 7).
                            if (ch == 'M') return 73;
                            break;
                        case 73:
                            if (IsDigit(ch)) return Go(74, 30);
                            break;
                        case 74:
                            if (IsDigit(ch)) return 75;
                            break;
                        case 75:
                            if (IsDigit(ch)) return 76;
                            break;
                        case 76:
                            if (IsDigit(ch)) return 77;
                            break;
                        case 77:
                            if (IsDigit(ch)) return 78;
                            break;
                        case 78:
                            if (IsDigit(ch)) return 79;
                            break;
                        case 79:
                            if (IsBlank(ch)) return Go(41, 7);
                            if (ch == '=') return Go(224, 7);
                            break;
                        case 80:
                            // PROB is followed by two digits; the first fires offset 1 and the
                            // blank after the second fires offset 23. '=' is not accepted at this
                            // point, so another group must follow.
                            if (ch == 'R') return 81;
                            break;
                        case 81:
                            if (ch == 'O') return 82;
                            break;
                        case 82:
                            if (ch == 'B') return 83;
                            break;
                        case 83:
                            if (IsDigit(ch)) return Go(84, 1);
                            break;
                        case 84:
                            if (IsDigit(ch)) return 85;
                            break;
                        case 85:
                            if (IsBlank(ch)) return Go(86, 23);
                            break;
                        case 86:
                            // After PROB comes either TEMPO through 96 or a period whose first
                            // digit fires offset 1. "PROB30 1012/1014 " runs 87 to 95 and ends on
                            // Go(41, 27).
                            if (IsBlank(ch)) return 86;
                            if (ch == 'T') return 96;
                            if (IsDigit(ch)) return Go(87, 1);
                            break;
                        case 87:
                            if (IsDigit(ch)) return 88;
                            break;
                        case 88:
                            if (IsDigit(ch)) return 89;
                            break;
                        case 89:
                            if (IsDigit(ch)) return 90;
                            break;
                        case 90:
                            if (ch == '/') return 91;
                            break;
                        case 91:
                            if (IsDigit(ch)) return 92;
                            break;
                        case 92:
                            if (IsDigit(ch)) return 93;
                            break;
                        case 93:
                            if (IsDigit(ch)) return 94;
                            break;
                        case 94:
                            if (IsDigit(ch)) return 95;
                            break;
                        case 95:
                            if (IsBlank(ch)) return Go(41, 27);
                            if (ch == '=') return Go(224, 27);
                            break;
                        case 96:
                            // States 96 to 100 spell the rest of TEMPO; 110 and 173 enter at 97.
                            // The blank after TEMPO fires offset 25, and the period's first digit
                            // fires offset 1 before joining state 32.
                            if (ch == 'E') return 97;
                            break;
                        case 97:
                            if (ch == 'M') return 98;
                            break;
                        case 98:
                            if (ch == 'P') return 99;
                            break;
                        case 99:
                            if (ch == 'O') return 100;
                            break;
                        case 100:
                            if (IsBlank(ch)) return Go(101, 25);
                            break;
                        case 101:
                            if (IsBlank(ch)) return 101;
                            if (IsDigit(ch)) return Go(32, 1);
                            break;
                        case 102:
                            // QNH is followed by one or more digits and then INS, and the blank or
                            // '=' after it fires offset 21. In "QNH2992INS " every digit after the
                            // first loops in state 105.
                            if (ch == 'N') return 103;
                            break;
                        case 103:
                            if (ch == 'H') return 104;
                            break;
                        case 104:
                            if (IsDigit(ch)) return 105;
                            break;
                        case 105:
                            if (ch == 'I') return 106;
                            if (IsDigit(ch)) return 105;
                            break;
                        case 106:
                            if (ch == 'N') return 107;
                            break;
                        case 107:
                            if (ch == 'S') return 108;
                            break;
                        case 108:
                            if (IsBlank(ch)) return Go(109, 21);
                            if (ch == '=') return Go(224, 21);
                            break;
                        case 109:
                            // After QNH only BECMG, FM, PROB, a T group or WND may follow.
                            switch (ch)
                            {
                                case 'B': return 26;
                                case 'F': return 72;
                                case 'P': return 80;
                                case 'T': return Go(110, 1);
                                case 'W': return 121;
                            }
                            if (IsBlank(ch)) return 109;
                            break;
                        case 110:
                            // 'T' opens TEMPO through 'E', or a temperature group with an optional
                            // N or X: two digits, '/', four digits and 'Z'. "TX25/1018Z " runs
                            // 120, 111, 112, 113 to 117, 118 and then Go(119, 19).
                            switch (ch)
                            {
                                case 'E': return 97;
                                case 'N': return 120;
                                case 'X': return 120;
                            }
                            if (IsDigit(ch)) return 111;
                            break;
                        case 111:
                            if (IsDigit(ch)) return 112;
                            break;
                        case 112:
                            if (ch == '/') return 113;
                            break;
                        case 113:
                            if (IsDigit(ch)) return 114;
                            break;
                        case 114:
                            if (IsDigit(ch)) return 115;
                            break;
                        case 115:
                            if (IsDigit(ch)) return 116;
                            break;
                        case 116:
                            if (IsDigit(ch)) return 117;
                            break;
                        case 117:
                            if (ch == 'Z') return 118;
                            break;
                        case 118:
                            if (IsBlank(ch)) return Go(119, 19);
                            if (ch == '=') return Go(224, 19);
                            break;
                        case 119:
                            // After a temperature group, or the AFT time of a WND group, only
                            // BECMG, FM, PROB or another T group may follow.
                            switch (ch)
                            {
                                case 'B': return 26;
                                case 'F': return 72;
                                case 'P': return 80;
                                case 'T': return Go(110, 1);
                            }
                            if (IsBlank(ch)) return 119;
                            break;
                        case 120:
                            if (IsDigit(ch)) return 111;
                            break;
                        case 121:
                            // WND is followed by five digits, KT, AFT and four digits, with one or
                            // more blanks between parts. No transition in states 121 to 140
                            // carries an offset, so this group only moves the state on to 119 or
                            // 224.
                            if (ch == 'N') return 122;
                            break;
                        case 122:
                            if (ch == 'D') return 123;
                            break;
                        case 123:
                            if (IsBlank(ch)) return 124;
                            break;
                        case 124:
                            if (IsBlank(ch)) return 124;
                            if (IsDigit(ch)) return 125;
                            break;
                        case 125:
                            if (IsDigit(ch)) return 126;
                            break;
                        case 126:
                            if (IsDigit(ch)) return 127;
                            break;
                        case 127:
                            if (IsDigit(ch)) return 128;
                            break;
                        case 128:
                            if (IsDigit(ch)) return 129;
                            break;
                        case 129:
                            if (ch == 'K') return 130;
                            break;
                        case 130:
                            if (ch == 'T') return 131;
                            break;
                        case 131:
                            if (IsBlank(ch)) return 132;
                            break;
                        case 132:
                            if (IsBlank(ch)) return 132;
                            if (ch == 'A') return 133;
                            break;
                        case 133:
                            if (ch == 'F') return 134;
                            break;
                        case 134:
                            if (ch == 'T') return 135;
                            break;
                        case 135:
                            if (IsBlank(ch)) return 136;
                            break;
                        case 136:
                            if (IsBlank(ch)) return 136;
                            if (IsDigit(ch)) return 137;
                            break;
                        case 137:
                            if (IsDigit(ch)) return 138;
                            break;
                        case 138:
                            if (IsDigit(ch)) return 139;
                            break;
                        case 139:
                            if (IsDigit(ch)) return 140;
                            break;
                        case 140:
                            if (IsBlank(ch)) return 119;
                            if (ch == '=') return 224;
                            break;
                        case 141:
                            // In this state BE rejoins BECMG at 27 and BK starts BKN.
                            switch (ch)
                            {
                                case 'C': return 9;
                                case 'E': return 27;
                                case 'K': return 142;
                                case 'L': return 9;
                                case 'R': return 9;
                            }
                            break;
                        case 142:
                            // Cloud layers take three digits after their letters, then an optional
                            // CB, and the blank or '=' fires offset 15. FEW, OVC, SCT and VV join
                            // at 143, and NSW and SKC jump to 148. "BKN025CB " runs 142 to 146,
                            // 147, 148 and then Go(18, 15).
                            if (ch == 'N') return 143;
                            break;
                        case 143:
                            if (IsDigit(ch)) return 144;
                            break;
                        case 144:
                            if (IsDigit(ch)) return 145;
                            break;
                        case 145:
                            if (IsDigit(ch)) return 146;
                            break;
                        case 146:
                            if (IsBlank(ch)) return Go(18, 15);
                            if (ch == '=') return Go(224, 15);
                            if (ch == 'C') return 147;
                            break;
                        case 147:
                            if (ch == 'B') return 148;
                            break;
                        case 148:
                            if (IsBlank(ch)) return Go(18, 15);
                            if (ch == '=') return Go(224, 15);
                            break;
                        case 149:
                            // This and the following single-letter states check the second letter
                            // of a two-letter weather code, and every accepted pair lands in state
                            // 9.
                            if (ch == 'U' || ch == 'Z' || ch == 'R' || ch == 'S') return 9;
                            break;
                        case 150:
                            switch (ch)
                            {
                                case 'C': return 9;
                                case 'E': return 151;
                                case 'G': return 9;
                                case 'M': return 73;
                                case 'U': return 9;
                                case 'Z': return 9;
                            }
                            break;
                        case 151:
                            // FEW joins the cloud digits at state 143.
                            if (ch == 'W') return 143;
                            break;
                        case 152:
                            if (ch == 'R' || ch == 'S') return 9;
                            break;
                        case 153:
                            if (ch == 'Z') return 9;
                            break;
                        case 154:
                            if (ch == 'C') return 9;
                            break;
                        case 155:
                            if (ch == 'I') return 9;
                            break;
                        case 156:
                            // NSW ends in 148, and OVC joins the cloud digits at 143.
                            if (ch == 'S') return 157;
                            break;
                        case 157:
                            if (ch == 'W') return 148;
                            break;
                        case 158:
                            if (ch == 'V') return 159;
                            break;
                        case 159:
                            if (ch == 'C') return 143;
                            break;
                        case 160:
                            // 'P' at the start of a group gives PL, PO or PY weather, PR in 162,
                            // or visibility such as "P6SM". That visibility runs 161, 47, 48 and
                            // ends on Go(10, 11).
                            switch (ch)
                            {
                                case 'L': return 9;
                                case 'O': return 9;
                                case 'R': return 162;
                                case 'Y': return 9;
                            }
                            if (IsDigit(ch)) return 161;
                            break;
                        case 161:
                            if (IsBlank(ch)) return 43;
                            if (ch == '/') return 45;
                            if (ch == 'S') return 47;
                            break;
                        case 162:
                            // PR may be a complete weather code, the start of a longer run such as
                            // "PRFG", or the start of PROB, where 'O' jumps to state 82.
                            if (IsBlank(ch)) return Go(10, 13);
                            if (ch == '=') return Go(224, 13);
                            if (ch == 'O') return 82;
                            return NextWeather(ch);
                        case 163:
                            if (ch == 'C' || ch == 'G' || ch == 'U' || ch == 'Z') return 9;
                            break;
                        case 164:
                            if (ch == 'L' || ch == 'O' || ch == 'R' || ch == 'Y') return 9;
                            break;
                        case 165:
                            if (ch == 'A') return 9;
                            break;
                        case 166:
                            if (ch == 'A' || ch == 'N' || ch == 'Q' || ch == 'S' || ch == 'G' || ch == 'H') return 9;
                            break;
                        case 167:
                            if (ch == 'S') return 9;
                            break;
                        case 168:
                            if (ch == 'P') return 9;
                            break;
                        case 169:
                            if (ch == 'A' || ch == 'C') return 9;
                            break;
                        case 170:
                            // 'S' at the start of a group gives a weather code, SCT through 171,
                            // or SKC through 172.
                            switch (ch)
                            {
                                case 'A': return 9;
                                case 'C': return 171;
                                case 'K': return 172;
                                case 'N': return 9;
                                case 'Q': return 9;
                                case 'S': return 9;
                                case 'G': return 9;
                                case 'H': return 9;
                            }
                            break;
                        case 171:
                            if (ch == 'T') return 143;
                            break;
                        case 172:
                            if (ch == 'C') return 148;
                            break;
                        case 173:
                            // TS is a weather code, while TE, TN, TX or a digit leads to TEMPO or
                            // a temperature group.
                            switch (ch)
                            {
                                case 'E': return 97;
                                case 'N': return 120;
                                case 'S': return 9;
                                case 'X': return 120;
                            }
                            if (IsDigit(ch)) return 111;
                            break;
                        case 174:
                            // This V does not allow VRB: VA and VC are weather codes, and VV joins
                            // the cloud digits at 143.
                            if (ch == 'A' || ch == 'C') return 9;
                            if (ch == 'V') return 143;
                            break;
                        case 175:
                            // 'W' continues to WND through 122, to WS through 176, or on a digit
                            // joins the cloud digits at 144.
                            if (ch == 'N') return 122;
                            if (ch == 'S') return 176;
                            if (IsDigit(ch)) return 144;
                            break;
                        case 176:
                            // WS is followed by three digits, '/', five digits and KT. The closing
                            // blank moves to 188 and '=' to 224, neither with an offset.
                            // "WS020/27045KT " runs 177 to 187 and then 188.
                            if (ch == 'C') return 191;
                            if (IsDigit(ch)) return 177;
                            break;
                        case 177:
                            if (IsDigit(ch)) return 178;
                            break;
                        case 178:
                            if (IsDigit(ch)) return 179;
                            break;
                        case 179:
                            if (ch == '/') return 180;
                            break;
                        case 180:
                            if (IsDigit(ch)) return 181;
                            break;
                        case 181:
                            if (IsDigit(ch)) return 182;
                            break;
                        case 182:
                            if (IsDigit(ch)) return 183;
                            break;
                        case 183:
                            if (IsDigit(ch)) return 184;
                            break;
                        case 184:
                            if (IsDigit(ch)) return 185;
                            break;
                        case 185:
                            if (ch == 'K') return 186;
                            break;
                        case 186:
                            if (ch == 'T') return 187;
                            break;
                        case 187:
                            if (IsBlank(ch)) return 188;
                            if (ch == '=') return 224;
                            break;
                        case 188:
                            // Like state 25, but 'W' may also begin another WS group or WSCONDS
                            // through 189.
                            switch (ch)
                            {
                                case 'B': return 26;
                                case 'F': return 72;
                                case 'P': return 80;
                                case 'Q': return Go(102, 1);
                                case 'T': return Go(110, 1);
                                case 'W': return 189;
                            }
                            if (IsDigit(ch)) return Go(19, 1);
                            if (IsBlank(ch)) return 188;
                            break;
                        case 189:
                            if (ch == 'N') return 122;
                            if (ch == 'S') return 190;
                            break;
                        case 190:
                            if (ch == 'C') return 191;
                            break;
                        case 191:
                            // These states finish WSCONDS, and its blank returns to 25 without an
                            // offset.
                            if (ch == 'O') return 192;
                            break;
                        case 192:
                            if (ch == 'N') return 193;
                            break;
                        case 193:
                            if (ch == 'D') return 194;
                            break;
                        case 194:
                            if (ch == 'S') return 195;
                            break;
                        case 195:
                            if (IsBlank(ch)) return 25;
                            if (ch == '=') return 224;
                            break;
                        case 196:
                            // This V allows VRB wind, whose digits continue in 54. "VRB05KT " runs
                            // 197, 198, 54, 54, 57, 59 and ends on Go(60, 9) like any other wind
                            // group.
                            switch (ch)
                            {
                                case 'A': return 9;
                                case 'C': return 9;
                                case 'R': return 197;
                                case 'V': return 143;
                            }
                            break;
                        case 197:
                            if (ch == 'B') return 198;
                            break;
                        case 198:
                            if (IsDigit(ch)) return 54;
                            break;
                        case 199:
                            // States 199 to 202 are state 18's cloud-side branches, accepting only
                            // BE, BK, FE, FM, SC, SK and VV.
                            if (ch == 'E') return 27;
                            if (ch == 'K') return 142;
                            break;
                        case 200:
                            if (ch == 'E') return 151;
                            if (ch == 'M') return 73;
                            break;
                        case 201:
                            if (ch == 'C') return 171;
                            if (ch == 'K') return 172;
                            break;
                        case 202:
                            if (ch == 'V') return 143;
                            break;
                        case 203:
                            if (IsDigit(ch)) return 204;
                            break;
                        case 204:
                            if (IsDigit(ch)) return 205;
                            break;
                        case 205:
                            if (IsBlank(ch)) return Go(18, 11);
                            if (ch == '=') return Go(224, 11);
                            if (IsDigit(ch)) return 23;
                            break;
                        case 206:
                            // Like state 160, but a digit goes to 207, whose visibility ends at 17
                            // and moves to 18 instead of 10.
                            switch (ch)
                            {
                                case 'L': return 9;
                                case 'O': return 9;
                                case 'R': return 162;
                                case 'Y': return 9;
                            }
                            if (IsDigit(ch)) return 207;
                            break;
                        case 207:
                            if (IsBlank(ch)) return 12;
                            if (ch == '/') return 14;
                            if (ch == 'S') return 16;
                            break;
                        case 208:
                            // These are the digits right after the identifier. Besides the shapes
                            // 42 accepts, four digits then '/' start a valid period, and six
                            // digits then 'Z' form a time.
                            switch (ch)
                            {
                                case '/': return 45;
                                case 'S': return 47;
                                case 'X': return 65;
                            }
                            if (IsDigit(ch)) return 209;
                            if (IsBlank(ch)) return 43;
                            break;
                        case 209:
                            if (IsDigit(ch)) return 210;
                            break;
                        case 210:
                            if (IsDigit(ch)) return 211;
                            break;
                        case 211:
                            // Four digits have been read. '/' begins the second half of the
                            // period, a blank makes a four-digit group, and G or K makes wind.
                            // "1012/1118 " runs 208 to 211, 36 to 40 and then Go(41, 5).
                            switch (ch)
                            {
                                case '/': return 36;
                                case '=': return Go(224, 11);
                                case 'G': return 55;
                                case 'K': return 57;
                            }
                            if (IsDigit(ch)) return 212;
                            if (IsBlank(ch)) return Go(10, 11);
                            break;
                        case 212:
                            if (ch == 'G') return 55;
                            if (ch == 'K') return 57;
                            if (IsDigit(ch)) return 213;
                            break;
                        case 213:
                            switch (ch)
                            {
                                case '=': return Go(224, 17);
                                case 'G': return 55;
                                case 'K': return 57;
                                // 'Z' after six digits fires offset 7 on the 'Z' itself, the same
                                // offset as the end of FM, and the blank after it moves to 215
                                // with no action. "101130Z" runs 208 to 213 and then Go(214, 7).
                                case 'Z': return Go(214, 7);
                            }
                            if (IsDigit(ch)) return 54;
                            if (IsBlank(ch)) return Go(25, 17);
                            break;
                        case 214:
                            if (IsBlank(ch)) return 215;
                            if (ch == '=') return 224;
                            break;
                        case 215:
                            // This state starts a group after the time. Its digit chain, 216 to
                            // 219, mirrors 208 to 211 but offers no second 'Z' time.
                            return NextGroup(ch, 215, Go(160, 1), Go(196, 1), Go(216, 1));
                        case 216:
                            switch (ch)
                            {
                                case '/': return 45;
                                case 'S': return 47;
                                case 'X': return 65;
                            }
                            if (IsDigit(ch)) return 217;
                            if (IsBlank(ch)) return 43;
                            break;
                        case 217:
                            if (IsDigit(ch)) return 218;
                            break;
                        case 218:
                            if (IsDigit(ch)) return 219;
                            break;
                        case 219:
                            switch (ch)
                            {
                                case '/': return 36;
                                case '=': return Go(224, 11);
                                case 'G': return 55;
                                case 'K': return 57;
                            }
                            if (IsDigit(ch)) return 52;
                            if (IsBlank(ch)) return Go(10, 11);
                            break;
                        case 220:
                            // 'T', 'A', 'F' and a blank form the header, but any other letter
                            // along the way makes a four-letter identifier instead. "TAFB " and
                            // "TEST " both end on Go(6, 3).
                            if (ch == 'A') return 221;
                            if (IsLetter(ch)) return 3;
                            break;
                        case 221:
                            if (ch == 'F') return 222;
                            if (IsLetter(ch)) return 4;
                            break;
                        case 222:
                            // The header's blank fires nothing. The first identifier letter after
                            // it fires offset 1 from state 223.
                            if (IsBlank(ch)) return 223;
                            if (IsLetter(ch)) return 5;
                            break;
                        case 223:
                            if (IsBlank(ch)) return 223;
                            if (IsLetter(ch)) return Go(2, 1);
                            break;
                        case 224:
                            // This is the terminal state: only blanks are accepted after '=', so
                            // any further text stops the scan.
                            if (IsBlank(ch)) return 224;
                            break;
                    }
                    return 0;
                }
            }
        }
    }
}
