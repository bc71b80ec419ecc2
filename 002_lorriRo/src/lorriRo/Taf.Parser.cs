/*
 * Turns single TAF forecast tokens into data on the parser's current change: weather codes become
 * combined flags, cloud groups become an amount and height, temperature groups become a dated
 * value, and the altimeter is stored as a number. Each group-start method adds the current change
 * to the changes list and then replaces it with a new change of its kind, so later tokens fill the
 * new change. A probability number waits in pendingIndex until the next temporary change takes it
 * and clears it. GetSegment cuts the text between segmentStart and segmentEnd out of
 * remainingText.
 */
using System;

namespace lorriRo
{
   public partial class Weather
   {
      public partial class Taf
      {
         public partial class Parser
         {
            void ParseWeather( string s )
            {
               var i = 0;
               // Reading s[0] throws on an empty string, so the caller must pass at least one
               // character.
               var c = s[0];
               string weatherToken = null;
               var weather = TafWeather.None;

               // A leading sign adds an intensity flag and moves the scan past it.
               if ( c == '+')
               {
                  i++;
                  weather = TafWeather.Heavy;
               }
               else if ( c == '-' )
               {
                  i++;
                  weather = TafWeather.Light;
               }

               // Reads two-character codes one after another, and an odd last character is
               // ignored. For "+TSRA": i=1 gives "TS", then i=3 gives "RA", then i=5 ends the
               // loop, giving Heavy|Thunderstorm|Rain.
               while ( i < s.Length-1 )
               {
                  weatherToken = s.Substring( i, 2 );

                  // Unknown codes leave the flags unchanged but still move the scan on by two.
                  switch ( weatherToken )
                  {
                     case "BC": weather |= TafWeather.Patches; break;
                     case "BL": weather |= TafWeather.Blowing; break;
                     case "BR": weather |= TafWeather.Mist; break;
                     case "DR": weather |= TafWeather.LowDrifting; break;
                     case "DS": weather |= TafWeather.DustStorm; break;
                     case "DU": weather |= TafWeather.Dust; break;
                     case "DZ": weather |= TafWeather.Drizzle; break;
                     case "FC": weather |= TafWeather.FunnelCloud; break;
                     case "FG": weather |= TafWeather.Fog; break;
                     case "FU": weather |= TafWeather.Smoke; break;
                     case "FZ": weather |= TafWeather.Freezing; break;
                     case "GR": weather |= TafWeather.Hail; break;
                     case "GS": weather |= TafWeather.SmallHail; break;
                     case "HZ": weather |= TafWeather.Haze; break;
                     case "IC": weather |= TafWeather.IceCrystals; break;
                     case "MI": weather |= TafWeather.Shallow; break;
                     case "PE": weather |= TafWeather.IcePellets; break;
                     case "PO": weather |= TafWeather.SandSwhirls; break;
                     case "PR": weather |= TafWeather.Partial; break;
                     case "PY": weather |= TafWeather.Spray; break;
                     case "RA": weather |= TafWeather.Rain; break;
                     case "SA": weather |= TafWeather.Sand; break;
                     case "SG": weather |= TafWeather.SnowGrains; break;
                     case "SH": weather |= TafWeather.Showers; break;
                     case "SN": weather |= TafWeather.Snow; break;
                     case "SQ": weather |= TafWeather.Squalls; break;
                     case "SS": weather |= TafWeather.Sandstorm; break;
                     case "TS": weather |= TafWeather.Thunderstorm; break;
                     case "UP": weather |= TafWeather.Unknown; break;
                     case "VA": weather |= TafWeather.VolcanicAsh; break;
                     case "VC": weather |= TafWeather.InVicinity; break;
                  }

                  i += 2;

                  if ( i >= s.Length-1 )
                     break;
               }

               // A flag set is added even when no code matched, for example None, or just Light
               // for "-".
               currentChange.AddWeatherPhenomena(weather);
            }

            void ParseClouds( string s )
            {
               var height = 0;
               TafCloudAmount amount;

               // Vertical visibility reads three digits and multiplies them by 100, so "VV005"
               // gives a height of 500.
               if ( s.StartsWith( "VV" ) )
               {
                  amount = TafCloudAmount.VerticalVisibility;
                  height = int.Parse( s.Substring( 2, 3 ) ) * 100;
               }
               else
               {
                  // Only the first three characters pick the amount. "BKN025" becomes Broken with
                  // height 2500, and a non-numeric height makes int.Parse throw, which is not
                  // caught here.
                  var token = s.Substring( 0, 3 );

                  switch ( token )
                  {
                     case "NSW": amount = TafCloudAmount.NoSignificantWeather; break;
                     case "FEW": amount = TafCloudAmount.Few; height = int.Parse( s.Substring( 3, 3 ) ) * 100; break;
                     case "SCT": amount = TafCloudAmount.Scattered; height = int.Parse( s.Substring( 3, 3 ) ) * 100; break;
                     case "BKN": amount = TafCloudAmount.Broken; height = int.Parse( s.Substring( 3, 3 ) ) * 100; break;
                     case "OVC": amount = TafCloudAmount.Overcast; height = int.Parse( s.Substring( 3, 3 ) ) * 100; break;
                     // SKC, NSW and any unrecognised prefix keep the height at 0.
                     case "SKC": amount = TafCloudAmount.SkyClear; break;
                     default: amount = TafCloudAmount.NoSignificantWeather; break;
                  }
               }

               currentChange.AddCloud( new Taf.Cloud{ Amount = amount, Height = height } );
            }

            void ParseTemperature( string s )
            {
               int day, hours, month, year;
               DateTime time;

               try
               {
                  // An "FM" or "TL" prefix moves every read one character to the right. With
                  // "TL15/1812", i=1, so the value is 15, the day is 18 and the hour is 12.
                  var i = s.StartsWith( "FM" ) || s.StartsWith( "TL" ) ? 1 : 0;
                  var value = int.Parse( s.Substring( 1 + i, 2 ) );
                  // Keeps the value inside the short range so the cast below cannot wrap.
                  value = MathUtil.Clamp( value, short.MinValue, short.MaxValue );
                  day = int.Parse( s.Substring( 4 + i, 2 ) );
                  hours = int.Parse( s.Substring( 6 + i, 2 ) );
                  // Only the day is in the token, so ResolveYearMonth supplies the month and year.
                  // The minutes are set to zero.
                  ResolveYearMonth( day, out month, out year );
                  time = ToUtcDateTime( year, month, day, hours, 0 );
                  currentChange.AddTemperature( new Taf.Temperature { Date = time, DegreesCelsius = (short) value } );
               }
               catch ( Exception ex )
               {
                  // Any substring, parse or date error is logged and skipped, and nothing is added
                  // to the change.
                  Log.Warn( "TAF: Invalid time: {0} {1}", s, ex );
               }
            }

            void ParseAltimeter( string s )
            {
               // Keeps the characters between the first three and the last three, so a
               // 10-character token yields the four characters from index 3.
               var altimeter = int.Parse( s.Substring( 3, s.Length - 6 ) );
               currentChange.Altimeter = altimeter;
            }

            void StartFromGroup()
            {
               // The finished change is added before it is replaced, so a new group never
               // overwrites it.
               changes.Add( currentChange );
               currentChange = new Taf.Change {Kind = ChangeKind.FromGroup};
            }
            
            void StartBecoming()
            {
               changes.Add( currentChange );
               currentChange = new Taf.Change {Kind = ChangeKind.Becoming};
            }

            void ParseProbability( string s )
            {
               // The whole token must be digits, or int.Parse throws. The value stays pending
               // until a temporary change takes it.
               pendingIndex = int.Parse( s );
            }

            void StartTemporaryChange()
            {
               changes.Add( currentChange );

               currentChange = new Taf.Change {Kind = ChangeKind.Temporary};

               // Without a pending probability, the new change keeps its default Probability.
               if ( !pendingIndex.HasValue )
                  return;

               currentChange.Probability = pendingIndex;
               // Clearing the pending value stops it from reaching a second temporary change.
               pendingIndex = null;
            }

            /// <summary>
            /// Works the same as StartTemporaryChange, including taking and clearing any pending
            /// probability.
            /// </summary>
            void StartTemporaryChangeAlternate()
            {
               changes.Add( currentChange );

               currentChange = new Taf.Change {Kind = ChangeKind.Temporary};

               if ( !pendingIndex.HasValue )
                  return;

               currentChange.Probability = pendingIndex;
               pendingIndex = null;
            }

            /// <summary>
            /// Needs segmentStart &lt;= segmentEnd and both inside remainingText, or Substring
            /// throws.
            /// </summary>
            string GetSegment() => remainingText.Substring( segmentStart, segmentEnd - segmentStart );
         }
      }
   }
}
