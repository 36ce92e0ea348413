using ArcGIS.Desktop.Framework.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for RasterAnalyticsWindow.xaml: the band and preset choices for exploiting
    /// one image. The opener sets the view model's ImageName to the selected layer's name.
    /// </summary>
    public partial class RasterAnalyticsWindow : ProWindow
    {
        /// <summary>
        /// Set by RasterAnalyticsViewModel.CloseExploitForm before a logout close.
        /// </summary>
        public static bool LoggingOut = false;

        public RasterAnalyticsWindow()
        {
            // Set before InitializeComponent, as ImageLoader does, so bindings resolve against it
            // as the XAML loads.
            DataContext = new RasterAnalyticsViewModel();
            InitializeComponent();
        }
    }
}
