using ArcGIS.Desktop.Framework.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for ProjectsWindow.xaml: the user's published projects, one of which the
    /// Load Project button loads into the map.
    /// </summary>
    public partial class ProjectsWindow : ProWindow
    {
        /// <summary>
        /// The view model starts fetching the project list as it is created; the grid fills when
        /// it arrives.
        /// </summary>
        public ProjectsWindow()
        {
            DataContext = new ProjectsViewModel();
            InitializeComponent();
        }
    }
}
