using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor
{
    /// <summary>
    /// The login button: opens the login window, or logs out when the user is logged in.
    /// </summary>
    internal class ShowLogInWindow : Button
    {
        private LogInWindow _logInWindow;

        protected override void OnClick()
        {
            if (Module1.LoggedIn)
            {
                LogInWindowViewModel.Logout();
                return;
            }

            // Only one login window at a time.
            if (_logInWindow != null)
                return;
            _logInWindow = new LogInWindow();
            _logInWindow.Owner = FrameworkApplication.Current.MainWindow;
            _logInWindow.Closed += (o, e) => { _logInWindow = null; };
            _logInWindow.Show();
        }
    }
}
