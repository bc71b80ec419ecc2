using lorriRo;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class WeatherTests
	{
		static WeatherTests() { StartOrder.Ensure(); }

		[Fact]
		public void MetarTemperaturesAndAltimeterAreParsedAndRemoved()
		{
			string raw = "KSFO 121756Z 28012KT 10SM FEW015 18/M02 A3002";

			var temps = new Weather.Metar.ParsedTemps();
			Assert.True(temps.Parse(ref raw));
			Assert.Equal(18, temps.Temperature);
			Assert.Equal(-2, temps.Dewpoint);
			Assert.DoesNotContain("18/M02", raw);

			var pressure = new Weather.Metar.ParsedPressure();
			Assert.True(pressure.Parse(ref raw, true));
			Assert.Equal(30.02, pressure.Value, 2);
		}

		[Fact]
		public void AdsbWindsAloftLevelsKeepDirectionSpeedAndTemperature()
		{
			// Station, issue time, then the levels and their wind/temperature groups.
			string text = "WINDS\r\nKOKC\r\n121200\r\nFT\r\n3000\r\n9000\r\n2715\r\n7305-12\r\n";
			var winds = new Weather.WindsAloft.Parser().ParseFromADSB(text);

			Assert.Equal("KOKC", winds.Airport);
			Assert.Equal(2, winds.Forcasts.Count);
			Assert.Equal(270, winds.Forcasts[0].Direction);
			Assert.Equal(15, winds.Forcasts[0].Speed);
			Assert.Null(winds.Forcasts[0].DegreesCelsius);
			// Direction above 360 carries 100 kt: 73 -> 230 degrees at 105 kt.
			Assert.Equal(230, winds.Forcasts[1].Direction);
			Assert.Equal(105, winds.Forcasts[1].Speed);
			Assert.Equal(-12, winds.Forcasts[1].DegreesCelsius);
		}
	}
}
