using System.IO;
using System.Linq;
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
		public void MetarWeatherAndHectopascalPressureAreDecoded()
		{
			string raw = "EGLL 121750Z 24015KT 4000 +TSRA BKN012CB 12/10 Q1013";

			var weather = new Weather.Metar.ParsedWeather();
			Assert.True(weather.Parse(ref raw));
			var storm = Assert.Single(weather.Phenomena);
			Assert.Equal(Weather.Metar.WeatherPhenomenon.WeatherQualifier.Heavy, storm.Qualifier);
			Assert.Equal(Weather.Metar.WeatherPhenomenon.WeatherDescriptor.Thunderstorm, storm.Descriptor);
			Assert.Equal(Weather.Metar.WeatherPhenomenon.WeatherCondition.Rain, storm.Condition);

			// Hectopascals are turned into inches of mercury.
			var pressure = new Weather.Metar.ParsedPressure();
			Assert.True(pressure.Parse(ref raw, true));
			Assert.True(pressure.IsValid);
			Assert.Equal(29.92, pressure.Value, 2);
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

		[Fact]
		public void TafChangesAreSplitAndRatedByCeilingAndVisibility()
		{
			InstallReportingStations();

			// Visibility in metres: the statute-mile suffixes are hidden strings here.
			var taf = new Weather.Taf.Parser().Parse(
				"KOKC 121130Z 1212/1312 18012G22KT 7000 BKN008 TEMPO 1214/1218 -TSRA BKN030CB FM130000 20008KT 9000 SCT040=");

			Assert.NotNull(taf);
			Assert.Equal(3, taf.Changes.Length);
			var initial = taf.Changes[0];
			Assert.Equal(Weather.Taf.ChangeKind.Initial, initial.Kind);
			Assert.Equal(12, initial.WindSpeed);
			Assert.Equal(22, initial.WindGusts);
			Assert.Equal(Weather.FRType.IFR, initial.FR);
			// The temporary change keeps the visibility before it and has a 3000 ft ceiling.
			Assert.Equal(Weather.Taf.ChangeKind.Temporary, taf.Changes[1].Kind);
			Assert.Equal(Weather.FRType.MVFR, taf.Changes[1].FR);
			Assert.Equal(Weather.Taf.ChangeKind.FromGroup, taf.Changes[2].Kind);
			Assert.Equal(Weather.FRType.VFR, taf.Changes[2].FR);
		}

		[Fact]
		public void AltimeterSettingAndItsStationListTakeOnlyReportsWithAnAltimeterGroup()
		{
			// Received reports, as the ADS-B receiver hands them to the weather controller: Seatac's
			// has no altimeter group (only its sea-level pressure remark), Boeing Field's has one.
			InstallReportingStations();
			string time = " " + System.DateTime.UtcNow.AddMinutes(-10).ToString("ddHHmm") + "Z";
			AppState.WeatherController.MetarUpdate("KSEA", StringTable.Lookup(9370) + " KSEA" + time + " 28012KT 10SM FEW015 18/M02 RMK AO2 SLP132");
			AppState.WeatherController.MetarUpdate("KBFI", StringTable.Lookup(9370) + " KBFI" + time + " 28010KT 10SM FEW015 18/M02 A3002");
			AppState.StateStore.CurrentLocation = Coordinate.FromDegrees(47.4490, -122.3093);

			// A tap on the altimeter tile looks the closest report up afresh.
			AppState.WeatherController.TimeForNextPressureUpdate = Time.Zero;
			var airplane = lorriRo.Adsb.Messages.OwnshipReport.Current;
			airplane.UpdateClosestMetarWithPressure();
			Assert.Equal("KBFI", (string)airplane.ClosestMetarWithPressure.AirportID);
			Assert.Equal(30.02, airplane.AltimeterPressureSetting, 2);
			// The stations the altimeter tile offers for a manual pick.
			var offered = AppState.WeatherController.FindNearbyPressureReports(AppState.StateStore.CurrentLocation, 100);
			Assert.Equal(new[] { "KBFI" }, offered.Select(r => (string)r.Metar.AirportID).ToArray());
		}

		// The stations' places come from the reporting-stations file (no 3-letter entries, then
		// the 4-letter ones), as the data update installs it; the program reads it once.
		static void InstallReportingStations()
		{
			using (var writer = new BinaryWriter(File.Create(Constants.DataDir + StringTable.Lookup(16055))))
			{
				writer.Write(0);
				writer.Write(3);
				writer.Write(new String5("KOKC").EncodedValue);
				Coordinate.FromDegrees(35.39, -97.60).SerializeBaseUnits(writer);
				writer.Write(new String5("KSEA").EncodedValue);
				Coordinate.FromDegrees(47.4490, -122.3093).SerializeBaseUnits(writer);
				writer.Write(new String5("KBFI").EncodedValue);
				Coordinate.FromDegrees(47.5300, -122.3020).SerializeBaseUnits(writer);
			}
		}

		[Fact]
		public void NotamDateRangeInEasternTimeIsTurnedIntoUtc()
		{
			var notam = new lorriRo.Adsb.NOTAM(new lorriRo.Adsb.NOTAM.String4("SEA"), NavDB.StaticString.Empty, 1, 17, true, null, 1,
				lorriRo.Adsb.ProductId.NOTAM, false, "!SEA 12/001 SEA RWY 16L CLSD 1712011200-1712012000EST");
			Assert.Equal(new CoarseDate("1712011700", 0).CodedValue, notam.StartTime.CodedValue);
			Assert.Equal(new CoarseDate("1712020100", 0).CodedValue, notam.EndTime.CodedValue);
		}

		[Fact]
		public void TfrBoundaryWithAnExcludedAreaGivesAnIncludedAndAnExcludedShape()
		{
			var shapes = new Airspace.TFR.TFRInfo().GetAllShapes("INCLUDE;CIRCLE;+38.00;+077.00;5.0;EXCLUDE;CIRCLE;+38.00;+077.00;1.0");
			Assert.Equal(new[] { false, true }, shapes.Cast<Airspace.TFR.TFRInfo.BoundaryShape>().Select(s => s.Exclude).ToArray());
		}

		[Fact]
		public void TfrBoundaryOfManyLinesGivesEachLineOnce()
		{
			string bound = string.Join(";", Enumerable.Range(0, 25).Select(i => "LINE;+38." + (10 + i) + ";+077.00"));
			var shape = (Airspace.TFR.TFRInfo.BoundaryShape)new Airspace.TFR.TFRInfo().GetAllShapes(bound).Cast<object>().Single();
			Assert.Equal(25, shape.Segments.Count);
		}
	}
}
