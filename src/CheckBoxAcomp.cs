using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Linq;
using System.Reflection.Metadata;

namespace MelroNor
{
    internal class CheckBoxAcomp : ArcGIS.Desktop.Framework.Contracts.CheckBox
    {
        /// <summary>
        /// Registers itself with the module; it starts unchecked and disabled.
        /// </summary>
        public CheckBoxAcomp()
        {
            Module1.Current.Check_Box_Acomp = this;
            IsChecked = false;
            Enabled = false;
        }
        /// <summary>
        /// Override the attribute OnClick, this updates the layer list in the tools. 
        /// Basically, if updates the combobox to reflect the change in layer list
        /// based on changes made in the layer list.
        /// </summary>
        protected override void OnClick()
        {
            DeleteGroupLayer();

            ImageStream.InvokeUpdateLayers();
        }

        /// <summary>
        /// Callers cannot await this method, so it returns to them before the layer is removed.
        /// </summary>
        public static async void DeleteGroupLayer()
        {
            // Only the two enhanced imagery types map to a group name. Any other value leaves the
            // name null, and nothing is removed.
            string groupLayerName = null;
            //checks if the menu drop down is either or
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
                // Map access runs on the main CIM thread. The first group with the matching name
                // anywhere in the map, nested groups included, is removed, even one the add-in did
                // not create.
                await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
                {
                    //finds the group layer not established from IXTALOR, but matching intentionally to the layer name.
                    // With no active map view there is no group to remove.
                    GroupLayer groupLayer = MapView.Active?.Map.GetLayersAsFlattenedList()
                                                            .OfType<GroupLayer>()
                                                            .FirstOrDefault(lyr => lyr.Name == groupLayerName);
                    //if not the group layer it will not be removed, if it is, then it will be removed.
                    if (groupLayer is not null)
                        MapView.Active.Map.RemoveLayer(groupLayer);
                });
            }
        }
    }
}
