/*
 * Code-behind for the image properties dockpane view; it loads the XAML and then sets a new
 * ImagePropertiesDockpaneViewModel as DataContext.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Desktop.Framework.Contracts;


namespace MelroNor
{
    /// <summary>
    /// Interaction logic for ImagePropertiesDockpaneView.xaml
    /// </summary>
    public partial class ImagePropertiesDockpaneView : UserControl
    {
        public ImagePropertiesDockpaneView()
        {
            InitializeComponent();

            this.DataContext = new ImagePropertiesDockpaneViewModel();  
        }
    }
}
