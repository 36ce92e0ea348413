using Microsoft.Win32;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Mapping;
using System.Windows;
using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for LogInWindow.xaml
    /// </summary>
    public partial class LogInWindow : ProWindow
    {
        public LogInWindow()
        {
            InitializeComponent();
            var vm = new LogInWindowViewModel();
            DataContext = vm;

            // Pass close delegate to ViewModel
            if (vm.CloseAction == null)
            {
                vm.CloseAction = () => this.Close();
            }

        }

        /// <summary>
        /// A PasswordBox's Password cannot be bound, so every change is copied into the static
        /// LogInWindowViewModel.Password here, which APIconn reads when OK is clicked.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            LogInWindowViewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
