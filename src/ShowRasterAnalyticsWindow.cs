using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;

namespace MelroNor
{
    /// <summary>
    /// Opens the exploit window for the image layer selected in the map's contents, one at a time.
    /// </summary>
    internal class ShowRasterAnalyticsWindow : Button
    {
        private RasterAnalyticsWindow _rasterAnalyticsWindow;

        protected override void OnClick()
        {
            var selectedLayers = MapView.Active?.GetSelectedLayers();
            if (_rasterAnalyticsWindow != null || selectedLayers == null || selectedLayers.Count != 1)
                return;
            _rasterAnalyticsWindow = new RasterAnalyticsWindow();
            _rasterAnalyticsWindow.Owner = FrameworkApplication.Current.MainWindow;
            _rasterAnalyticsWindow.Closed += (o, e) => { _rasterAnalyticsWindow = null; };
            // The layer name is in the "source-date-id" form the view model parses. With no
            // archive image found, the view model closes the window before it is shown.
            ((RasterAnalyticsViewModel)_rasterAnalyticsWindow.DataContext).ImageName = selectedLayers[0].Name;
            _rasterAnalyticsWindow?.Show();
        }
    }
}
