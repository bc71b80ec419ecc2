namespace lorriRo
{
	public partial class Charts
	{
		public partial class Controller
		{
			/// <summary>The chart being shown and its controller.</summary>
			private sealed class ChartLoadScope
			{
				public FileSet chart;
				public Controller controller;
			}

			/// <summary>The kind of chart (caption of the notice) and the chart.</summary>
			private sealed class ChartLoadState
			{
				public string stateCode;
				public ChartLoadScope chartContext;
			}

			/// <summary>
			/// The notice that a chart's data has expired, shown shortly after the chart: airportCode
			/// holds the notice text, stateContext.stateCode its caption.
			/// </summary>
			private sealed class ChartLoadClosure
			{
				public ChartLoadState stateContext;
				public string airportCode;

				public void Execute()
				{
					iMessageBox.Show(AppState.MainForm, airportCode, stateContext.stateCode, iMessageBox.Buttons.OK);
				}
			}

			/// <summary>A chart availability check put off until the start-up and downloads are over.</summary>
			private sealed class ChartLoadArgs
			{
				public Controller controller;
				public string airportCodeArg;
				public string stateCodeArg;
				public FileSet chartArg;

				public void LoadPlate()
				{
					controller.CheckChartAvailability(airportCodeArg, stateCodeArg, chartArg);
				}
			}
		}
	}
}
