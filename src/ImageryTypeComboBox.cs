using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace MelroNor;

/// <summary>
/// ComboBox class for the type of imagery when calling the Nearmap Public Coverage API.
/// </summary>
internal class ImageryTypeComboBox : ComboBox
{
    private bool _isInitialized;
    /// <summary>
    /// The first entry is the one UpdateCombo selects at start-up.
    /// </summary>
    private List<string> items = ["Online Imagery", "Archive Imagery"];

    /// <summary>
    /// The current value of this ComboBox
    /// </summary>
    public static string? ImageryValue { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageryTypeComboBox"/> class.
    /// The constructor calls UpdateCombo()
    /// and stores the instance of this class in Current.
    /// </summary>
    public ImageryTypeComboBox()
    {
        UpdateCombo();
        Module1.Current.Image_Type_ComboBox = this;
    }

    /// <summary>
    /// Update the ComboBox.
    /// </summary>
    private void UpdateCombo()
    {
        if (_isInitialized)
        {
            SelectedItem = ItemCollection.FirstOrDefault();
        }
        if (!_isInitialized)
        {
            Clear();
            foreach (var item in items)
            {
                Add(new ComboBoxItem(item));
            }
            // The enhanced sources are added only if Enhanced is set when the combo is built. The
            // list is not rebuilt afterwards.
            if (LogInWindowViewModel.Enhanced)
            {
                Add(new ComboBoxItem("Enhanced HD"));
                Add(new ComboBoxItem("Enhanced Accuracy"));
            }
            _isInitialized = true;
        }
        Enabled = true;
        SelectedItem = ItemCollection.FirstOrDefault();
        ImageryValue = SelectedItem.ToString();
        UpdateFootprintsEnabledState(ImageryValue);
    }

    /// <summary>
    /// Fires on every ComboBox change.
    /// </summary>
    /// <param name="item">The selected item from ComboBox</param>
    protected override void OnSelectionChange(ComboBoxItem item)
    {
        if (item is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(item.Text))
        {
            return;
        }

        ImageryValue = item.ToString();
        UpdateFootprintsEnabledState(ImageryValue);

        // Only the two standard sources notify the footprints view model. It may not exist yet,
        // hence the null check.
        if (ImageryValue is "Online Imagery" or "Archive Imagery")
        {
            Module1.Current.Footprints_cc_vm?.OnImagerySourceChanged();
        }
        SetCheckBoxes(item);
        ImageStream.InvokeUpdateLayers();
    }

    /// <summary>
    /// Searches Items in ComboBox for "Online Imagery" and sets it to value
    /// </summary>
    public void SetDefaultValue()
    {
        foreach (var item in ItemCollection)
        {
            if (item is not ComboBoxItem comboBoxItem)
            {
                continue;
            }

            if (comboBoxItem.Text != "Online Imagery")
            {
                continue;
            }

            SelectedItem = item;
            ImageryValue = SelectedItem.ToString();
            UpdateFootprintsEnabledState(ImageryValue);
            break;
        }
    }

    /// <summary>
    /// Footprint controls are enabled only for the two standard sources. Enhanced sources, or a
    /// null value, turn them off.
    /// </summary>
    public static void UpdateFootprintsEnabledState(string? imageryValue)
    {
        if (imageryValue is "Online Imagery" or "Archive Imagery")
        {
            FrameworkApplication.State.Activate("footprints_enabled_state");
        }
        else
        {
            FrameworkApplication.State.Deactivate("footprints_enabled_state");
        }
    }

    /// <summary>
    /// This does nothing until both check boxes are registered. Standard sources disable and clear
    /// both boxes. "Enhanced HD" checks both and locks the HD box. "Enhanced Accuracy" checks only
    /// the other box and leaves HD enabled.
    /// </summary>
    public void SetCheckBoxes(ComboBoxItem? selected_item)
    {
        if (Module1.Current.Check_Box_Acomp != null & Module1.Current.Check_Box_Hd != null)
        {
            if (selected_item.Text == "Online Imagery" | selected_item.Text == "Archive Imagery")
            {
                // If not enhanced then disable and uncheck checkboxes
                Module1.Current.Check_Box_Acomp.Enabled = false;
                Module1.Current.Check_Box_Acomp.IsChecked = false;
                Module1.Current.Check_Box_Hd.Enabled = false;
                Module1.Current.Check_Box_Hd.IsChecked = false;
            }

            if (selected_item.Text == "Enhanced HD")
            {
                Module1.Current.Check_Box_Acomp.Enabled = true;
                Module1.Current.Check_Box_Acomp.IsChecked = true;
                Module1.Current.Check_Box_Hd.Enabled = false;
                Module1.Current.Check_Box_Hd.IsChecked = true;
            }

            if (selected_item.Text == "Enhanced Accuracy")
            {
                Module1.Current.Check_Box_Acomp.Enabled = true;
                Module1.Current.Check_Box_Acomp.IsChecked = true;
                Module1.Current.Check_Box_Hd.Enabled = true;
                Module1.Current.Check_Box_Hd.IsChecked = false;
            }
        }
    }
}
