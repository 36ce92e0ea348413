/*
 * Code-behind for a ProWindow that gathers image search filters. It sets an ImageLoaderViewModel
 * as DataContext before loading the XAML and copies the vehicle list box selection into a static
 * sensor list. On load it styles the time pickers' inner text boxes and sets the view model's day
 * filters to the current day. In FilterFormClosing it asks for confirmation if any filter flag in
 * ImageLoaderViewModel is set, unless the static LoggingOut flag skips that check once.
 */
#region "Imports" Environment Settings and System Imports
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GeoJSON.Net.Geometry;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Shell;
using static System.Net.WebRequestMethods;
using ArcGIS.Desktop.Framework.Controls;
#endregion
namespace MelroNor
{
    public partial class ImageLoader : ProWindow
    {
        /// <summary>
        /// Static, so all instances of the window share it; it is rebuilt from scratch on every
        /// selection change.
        /// </summary>
        public static List<string> SateliteSensors = new List<string>();
        /// <summary>
        /// One-shot flag: when it is set, the next FilterFormClosing call clears it and lets the
        /// window close without the filter confirmation.
        /// </summary>
        public static bool LoggingOut = false;

        public ImageLoader()
        {
            DataContext = new ImageLoaderViewModel();
            InitializeComponent();
        }

        private void VehicleListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing first keeps the list equal to the current multi-selection, including
            // deselections; the loop assumes every selected item is a string.
            SateliteSensors.Clear();
            foreach (string sensor in VehicleListBox.SelectedItems)
            {
                SateliteSensors.Add(sensor);
            }
        }

        public void FilterFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When logging out, the close goes ahead with the filter flags untouched.
            if (LoggingOut)
            {
                LoggingOut = false;
                return;
            }

            //Check to see if any filter boxes have been selected
            if (ImageLoaderViewModel.dateSelected || ImageLoaderViewModel.cloudSelected || ImageLoaderViewModel.sensorsSelected || ImageLoaderViewModel.onaSelected|| ImageLoaderViewModel.sunElSelected || ImageLoaderViewModel.timeOfDaySelected )
            {
                MessageBoxResult result = ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Are you sure you want to close the filter form?  All filters will be reset", "Warning", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                {
                    // Cancelling the close keeps the window open with every filter intact.
                    e.Cancel = true;
                }
                else
                {
                    // All six flags are reset only on Yes, and the close then proceeds.
                    ImageLoaderViewModel.dateSelected = false;
                    ImageLoaderViewModel.cloudSelected = false;
                    ImageLoaderViewModel.sensorsSelected = false;
                    ImageLoaderViewModel.onaSelected = false;
                    ImageLoaderViewModel.sunElSelected = false;
                    ImageLoaderViewModel.timeOfDaySelected = false;
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Get the inner TextBox of the DateTimeUpDown control
            TextBox tbxTimePicker1 = FindVisualChild<TextBox>(TimePicker1);
            // setTextStyle ignores null, so a picker with no inner TextBox is left unstyled.
            setTextStyle(tbxTimePicker1);

            TextBox tbxTimePicker2 = FindVisualChild<TextBox>(TimePicker2);
            setTextStyle(tbxTimePicker2);

            // The time-of-day filter defaults to the whole current day: midnight, plus 23 h, 59
            // min and 59 s, gives 23:59:59 as the end.
            ImageLoaderViewModel.startOfDayFilter = DateTime.Today;
            var tod = DateTime.Today;
            tod = tod.AddHours(23);
            tod = tod.AddMinutes(59);
            ImageLoaderViewModel.endOfDayFilter = tod.AddSeconds(59);
        }

        private void setTextStyle(TextBox textBox)
        {
            if (textBox != null)
            {
                textBox.FontSize = 14;
                textBox.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                textBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T, checking each child
        /// before descending into it, or null when none exists.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T tChild)
                    return tChild;

                T childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }

            return default(T);
        }
    }
}
