namespace lorriRo
{
    public partial class Charts
    {
        public partial class Menu
        {
            internal sealed class ChartOpener
            {
                public Charts.FileSet Chart2;

                internal void Show()
                {
                    // Opens the chosen chart with its own airport and chart type; Chart2 must be
                    // set first.
                    AppServices.AppSettings.fag(Chart2.Airport, Chart2.ChartType, Chart2, false, true);
                }
            }
        }
    }
}
