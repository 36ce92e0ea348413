using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for VividCustomControlView.xaml
    /// </summary>
    public partial class VividCustomControlView : UserControl
    {
        /// <summary>
        /// The host sets the DataContext to VividCustomControlViewModel, which the two check boxes
        /// bind to.
        /// </summary>
        public VividCustomControlView()
        {
            InitializeComponent();
        }
    }
}
