using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using System;
using System.Runtime.Intrinsics.Arm;
using System.Windows.Controls;

namespace MelroNor {
  public partial class FootprintsCustomControlView : UserControl {
    /// <summary>
    /// Holds the footprint selected when the drop-down opened, so closing it can tell a re-pick
    /// from a change.
    /// </summary>
    private object _footprintSelectionAtOpen;

    public FootprintsCustomControlView() {
      InitializeComponent();
    }

    private void sensorComboBox_DropDownClosed(object sender, EventArgs e) {
      (DataContext as FootprintsCustomControlViewModel)?.OnSensorSelectionCommitted();
    }

    private void footprintsComboBox_DropDownOpened(object sender, EventArgs e) {
      _footprintSelectionAtOpen = footprintsComboBox.SelectedItem;
    }

    private void footprintsComboBox_DropDownClosed(object sender, EventArgs e) {
      // Picking the same item raises no selection change, so the view model is told here to
      // re-apply it.
      if (Equals(footprintsComboBox.SelectedItem, _footprintSelectionAtOpen)) {
        (DataContext as FootprintsCustomControlViewModel)?.OnFootprintReselected();
      }
    }
  }
}
