using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for PCMCustomControlView.xaml
    /// </summary>
    public partial class PCMCustomControlView : UserControl
    {
        /// <summary>
        /// Builds the view from XAML. The host sets the DataContext to PCMCustomControlViewModel.
        /// </summary>
        public PCMCustomControlView()
        {
            InitializeComponent();
        }
    }
}
