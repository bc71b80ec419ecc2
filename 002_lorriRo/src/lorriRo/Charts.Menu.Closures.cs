namespace lorriRo
{
    public partial class Charts
    {
        public partial class Menu
        {
            /// <summary>Opens the chosen chart selection (airport, chart type and chart).</summary>
            internal sealed class ChartSelectionOpener
            {
                public ChartSelection Selection;

                internal void Open()
                {
                    AppServices.AppSettings.ShowChart(Selection.Airport, Selection.ChartType, Selection.Chart, false, true);
                }
            }
        }
    }
}
