using System.Drawing;
using lorriRo;

partial class WeatherBriefingForm
{
    /// <summary>
    /// A station header or forecast row was clicked: like a METAR row, it closes the briefing and
    /// shows the row's place on the map. Expects a Coordinate tag; any other tag, or an invalid
    /// location, is ignored.
    /// </summary>
    private void OnRowClick(ControlBase sender, Point point)
    {
        if (!(sender.Tag is Coordinate)) return;
        Coordinate location = (Coordinate)sender.Tag;
        if (!location.IsValid) return;
        if (RoutePanel.Instance != null) RoutePanel.Instance.Close();
        Close();
        AviationMap.Instance.ShowOnMap(location, 16, 15, 18, false, false);
        AppServices.AppSettings.SelectLocation(location, StringTable.Lookup(83701), false);
    }
}
