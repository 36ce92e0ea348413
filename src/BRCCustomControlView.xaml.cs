/*
 * Code-behind for the BRC custom control view; it only loads the layout defined in XAML.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System.Windows;
using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for BRCCustomControlView.xaml
    /// </summary>
    public partial class BRCCustomControlView : UserControl
    {
        public BRCCustomControlView()
        {
            InitializeComponent();
        }
    }
}
