/*
 * Clicking shows a modeless ProjectsWindow owned by the main window; while the field is set,
 * clicks return at once, and the Closed handler clears it so the next click opens anew.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// Opens the projects window, one at a time.
    /// </summary>
    internal class ShowProjectsWindow : Button
    {
        private ProjectsWindow _projectsWindow;

        protected override void OnClick()
        {
            if (_projectsWindow != null)
                return;
            _projectsWindow = new ProjectsWindow();
            _projectsWindow.Owner = FrameworkApplication.Current.MainWindow;
            _projectsWindow.Closed += (o, e) => { _projectsWindow = null; };
            _projectsWindow.Show();
        }
    }
}
