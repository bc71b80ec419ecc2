/*
 * Renders the winds-aloft tab from SelectedAirportsWindsAloft_Class, which InitializeComponents
 * fills. Each station gets a header row with its distance from Position. Each forecast then gets
 * an item keyed by altitude, showing direction and speed and, when a temperature is present, that
 * temperature in both Fahrenheit and Celsius.
 */
using System.Collections.Generic;
using System.Linq;

using lorriRo;

partial class WeatherBriefingForm
{
    List<Weather.WindsAloft> SelectedAirportsWindsAloft_Class;

    void QueryForecastWindsAloft()
    {
        if (SelectedAirportsWindsAloft_Class.Count() == 0)
        {
            ShowMessage(StringTable.Lookup(231044), 0);
            return;
        }

        // All rows for all stations are created inside one BeginUpdate scope, which ends when the
        // using block is disposed.
        using (ContentPanel.BeginUpdate())
        {
            foreach (Weather.WindsAloft windsAloft in SelectedAirportsWindsAloft_Class)
            {
                ShowMessage(WeatherStationDistance(windsAloft.Airport).ToString(StringTable.Lookup(26410)) + StringTable.Lookup(36245) + windsAloft.Airport, 0);
                foreach (var forecast in windsAloft.Forcasts)
                {
                    string val;
                    // A forecast whose speed and direction are both zero shows one fixed text
                    // instead of the numeric pair.
                    if (forecast.Speed == 0 && forecast.Direction == 0) val = StringTable.Lookup(231071);
                    else
                        val = forecast.Direction.ToString(StringTable.Lookup(41647)) + StringTable.Lookup(231149) + forecast.Speed + StringTable.Lookup(234556);

                    if (forecast.DegreesCelsius.HasValue)
                    {
                        var fahr = MathUtil.ConvertCelsiusToFahrenheit(forecast.DegreesCelsius.Value);
                        val = val + StringTable.Lookup(36245) + fahr.ToString(StringTable.Lookup(26410)) + StringTable.Lookup(231154) + forecast.DegreesCelsius + StringTable.Lookup(231160);
                    }
                    CreateItem(forecast.Altitude + StringTable.Lookup(43839), val);
                }
            }
        }
    }
}
