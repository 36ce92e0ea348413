using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Contracts;
using System.Windows;

namespace MelroNor;

/// <summary>
/// ComboBox class for the number of results when calling the Nearmap Public Coverage API.
/// </summary>
internal class ImageryCountComboBox : ComboBox
{
    private bool _isInitialized;
    /// <summary>
    /// "None" stays first so the first numeric entry, "5", becomes the default that SetDefaultValue
    /// picks.
    /// </summary>
    private List<string> items = ["None", "5", "10", "25", "50"];
    private const string noneValue = "None";

    /// <summary>
    /// The current value of this ComboBox
    /// </summary>
    public static int? CurrentValue { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageryCountComboBox"/> class.
    /// The constructor calls UpdateCombo()
    /// and stores the instance of this class in Current.
    /// </summary>
    public ImageryCountComboBox()
    {
        UpdateCombo();
        Module1.Current.Image_ComboBox = this;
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
            _isInitialized = true;
        }
        Enabled = true;
        SetDefaultValue();
    }

    /// <summary>
    /// Fires on every ComboBox change.
    /// If the value is "None" then ask for confirmation and
    /// remove the Online Imagery group layer and the private imagery group layer.
    /// Then update CurrentValue and, unless the value is "None", update the layers.
    /// </summary>
    /// <param name="item">The selected item from Combobox</param>
    protected override void OnSelectionChange(ComboBoxItem item)
    {
        // CheckIfSetToNone returns false only when the user cancels the None prompt. Any other
        // item, or a confirmed None, continues here.
        if (CheckIfSetToNone(item))
        {
            if (item is null)
            {
                return;
            }

            var itemText = item.Text;
            if (string.IsNullOrEmpty(itemText))
            {
                return;
            }

            UpdateCurrentValue(item);
            // "None" triggers no layer update, because the confirmed prompt has already started
            // removing the imagery group layers.
            if (itemText != noneValue) ImageStream.InvokeUpdateLayers();
        }
    }

    /// <summary>
    /// When the value of this ComboBox changes then update the public property
    /// CurrentValue.
    /// </summary>
    /// <param name="item">The selected value</param>
    public static void UpdateCurrentValue(ComboBoxItem item)
    {
        // "None" records 0, not null. Text that is not a number records null.
        if (item.Text == noneValue)
        {
            CurrentValue = 0;
            return;
        }

        if (int.TryParse(item.Text, out var result))
        {
            CurrentValue = result;
        }

        else
        {
            CurrentValue = null;
        }
    }

    /// <summary>
    /// Searches Items in ComboBox for the first number and sets it to value
    /// </summary>
    public void SetDefaultValue()
    {
        foreach (var item in ItemCollection)
        {
            if (item is not ComboBoxItem comboBoxItem)
            {
                continue;
            }

            // This skips "None", which does not parse, so the first number found wins.
            if (!int.TryParse(comboBoxItem.Text, out var value))
            {
                continue;
            }

            SelectedItem = item;
            CurrentValue = value;
            break;
        }
    }

    /// <summary>
    /// Searches Items in ComboBox for matching strings to restore 
    /// </summary>
    public void ReSetValue()
    {
        foreach (var item in ItemCollection)
        {
            if (item is not ComboBoxItem comboBoxItem)
            {
                continue;
            }
            // This matches on number text, so CurrentValue 25 selects "25". A null or 0 value
            // matches no item and leaves the selection as it is.
            if(comboBoxItem.Text == CurrentValue.ToString())
            {
                SelectedItem = item;
                break;
            }
        }
    }

    public bool CheckIfSetToNone(ComboBoxItem item)
    {
        if (item?.Text == noneValue)
        {
            string messageBoxText = $"This will stop imagery from being added to the map and will remove images currently in Online Imagery group layer.";
            string messageBoxCaption = "Set to None?";
            System.Windows.MessageBoxButton button = MessageBoxButton.OKCancel;
            System.Windows.MessageBoxImage icon = MessageBoxImage.Warning;
            System.Windows.MessageBoxResult result;

            result = ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(messageBoxText, messageBoxCaption, button, icon);

            // Cancel puts the previous selection back and returns false, so CurrentValue is not
            // changed.
            if (result == System.Windows.MessageBoxResult.Cancel)
            {
                ReSetValue();
                return false;
            }

            // If user clicks OK then set to none value.
            if (result == System.Windows.MessageBoxResult.OK)
            {
                RemoveImages();
                return true;
            }
        }
        // Any non-None item, or a dialog result other than OK or Cancel, is let through unchanged.
        return true;
    }

    public async Task RemoveImages()
    {
        // Find Online Imagery group and remove
        GroupLayer? grouplayer = null;
        // The flattened list includes nested groups. The loop does not stop early, so the last
        // group named "Online Imagery" is the one removed.
        var flattenedlist = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList();
        foreach (var gl in flattenedlist)
        {
            if (gl.Name == "Online Imagery")
            {
                grouplayer = gl;
            }
        }
        if (grouplayer is not null)
        {
            // Map edits must run on the MCT, hence QueuedTask.Run.
            await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(grouplayer));
        }

        // Remove Imagery from Private Imagery if exists
        GroupLayer? privatelayer = ImageStream.GetPrivateImageryGroupLayer();
        if (privatelayer is not null)
        {
            await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(privatelayer));
        }
    }

    public void SetNoneValue()
    {
        foreach (var item in ItemCollection)
        {
            if (item is not ComboBoxItem comboBoxItem)
            {
                continue;
            }
            if (comboBoxItem.Text == noneValue)
            {
                SelectedItem = item;
                // Selecting "None" from code skips the confirmation prompt and records null, not
                // 0.
                CurrentValue = null;
                break;
            }
        }
    }
}
