/*
 * Code-behind that passes combo-box drop-down closings to the FootprintsCustomControlViewModel in
 * the DataContext. Closing the sensor list commits the sensor choice. Closing the footprint list
 * without changing its selection signals a reselection.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelroNor
{
    /// <summary>
    /// Interaction logic for FootprintsCustomControlView.xaml
    /// </summary>
    public partial class FootprintsCustomControlView : UserControl
    {
        public FootprintsCustomControlView()
        {
            InitializeComponent();
        }

        private void sensorComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (DataContext is FootprintsCustomControlViewModel viewModel)
                viewModel.OnSensorSelectionCommitted();
        }

        /// <summary>
        /// Holds the footprint selection at the moment the list opens, so the close handler can
        /// compare against it.
        /// </summary>
        private object? _footprintSelectionAtOpen;

        private void footprintsComboBox_DropDownOpened(object? sender, EventArgs e)
        {
            _footprintSelectionAtOpen = footprintsComboBox.SelectedItem;
        }

        private void footprintsComboBox_DropDownClosed(object? sender, EventArgs e)
        {
            // Equals handles null on either side, so closing with nothing selected before and
            // after also counts as a reselection.
            if (Equals(footprintsComboBox.SelectedItem, _footprintSelectionAtOpen))
            {
                if (DataContext is FootprintsCustomControlViewModel viewModel)
                    viewModel.OnFootprintReselected();
            }
        }
    }
}
