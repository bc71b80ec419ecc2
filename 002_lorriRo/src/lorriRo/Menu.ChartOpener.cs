namespace lorriRo
{
    public partial class Charts
    {
        public partial class Menu
        {
            internal sealed class ChartOpener
            {
                public Charts.FileSet Chart;

                internal void Show()
                {
                    // Opens the chosen chart with its own airport and chart type; Chart must be
                    // set first.
                    AppServices.AppSettings.ShowChart(Chart.Airport, Chart.ChartType, Chart, false, true);
                }
            }
        }
    }
}
