using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Linq;

namespace MelroNor
{
    //This class outlines the setting for the check box for displaying the selected streamed enhancements within the map component
    //This class also deletes the group layer of the selected enhancement accordingly
    internal class CheckBoxAcomp : ArcGIS.Desktop.Framework.Contracts.CheckBox
    {
        /// <summary>
        /// The constructor registers the control with the module and starts unchecked and disabled.
        /// </summary>
        public CheckBoxAcomp()
        {

            // Store a reference to this instance here
            Module1.Current.Check_Box_Acomp = this;
            IsChecked = false;
            Enabled = false;

        }

        /// <summary>
        /// Called when the button is clicked.
        /// Implements the logic of the check box
        /// </summary>
        protected override void OnClick()
        {
            // Clears the existing group before the update, so a toggle never leaves a stale copy
            // behind.
            DeleteGroupLayer();
            ImageStream.InvokeUpdateLayers();
        }

        /// <summary>
        /// async void, so callers do not wait for the removal; it can still be running when
        /// InvokeUpdateLayers starts.
        /// </summary>
        public static async void DeleteGroupLayer()
        {
            string groupLayerName = null;
            // Only these two imagery types have a group to remove; any other value does nothing.
            if (ImageryTypeComboBox.ImageryValue == "Enhanced HD")
            {
                groupLayerName = "Enhanced HD";
            }
            if (ImageryTypeComboBox.ImageryValue == "Enhanced Accuracy")
            {
                groupLayerName = "Enhanced Accuracy";
            }

            if (groupLayerName != null)
            {
                await QueuedTask.Run(() =>
                {
                    // Removes only the first group with that name, including one nested in another
                    // group.
                    var testLyr = MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().FirstOrDefault(lyr => lyr.Name == groupLayerName);
                    if (testLyr != null)
                    {
                        MapView.Active.Map.RemoveLayer(testLyr);
                    }
                });

            }

        }
    }
}
