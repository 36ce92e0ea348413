using Microsoft.Win32;
using ActiproSoftware.Windows.Controls.Docking;
using MelroNor.Models;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Mapping;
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
    }
}
