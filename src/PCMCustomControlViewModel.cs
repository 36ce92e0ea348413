using ArcGIS.Core.Data;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Internal.Layouts.Views;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using System;
using System.Linq;
using System.Threading.Tasks;
using static ArcGIS.Desktop.Mapping.Map;


namespace MelroNor
{
    internal class PCMCustomControlViewModel : CustomControl
    {

        private bool _isSelectedFirstLook;

        public bool IsSelectedFirstLook
        {
            get => _isSelectedFirstLook;
            set
            {
                _isSelectedFirstLook = value;
                NotifyPropertyChanged(nameof(IsSelectedFirstLook));

                PCMBaseLayer(IsSelectedFirstLook, "FirstLook Events");

                if (_isSelectedFirstLook)
                {
                    addFirstLookFeatureService("FirstLook Events", @"https://partner.imagery-services.example/server/rest/services/FirstLook/FirstLook_Event_Types/FeatureServer/0");
                }
            }
        }

        private bool _isSelectedFirstLookAOI;

        public bool IsSelectedFirstLookAOI
        {
            get => _isSelectedFirstLookAOI;
            set
            {
                _isSelectedFirstLookAOI = value;
                NotifyPropertyChanged(nameof(IsSelectedFirstLookAOI));

                PCMBaseLayer(IsSelectedFirstLookAOI, "FirstLook AOIs");

                if (_isSelectedFirstLookAOI)
                {
                    addFirstLookFeatureService("FirstLook AOIs", @"https://partner.imagery-services.example/server/rest/services/FirstLook/FirstLook_Event_AOIs/FeatureServer/0");
                }
            }
        }

        public PCMCustomControlViewModel() {
            // Stores this instance on the module, so the most recently constructed panel is the
            // one reached there.
            Module1.Current.PCM_cc_vm = this;
        }

        public async void PCMBaseLayer(bool checkedYear, string layerName)
        {
            string groupLayerName = layerName.Trim();

            Layer groupLayer = GetPCMGroupLayer(groupLayerName);
            if (checkedYear)
            {
                if (groupLayer == null)
                {
                    // Creates the group only when none with this name exists, so switching on
                    // twice does not add a second group.
                    await QueuedTask.Run(() => Module1.CreateGroupLayer(groupLayerName));
                }
            }
            else
            {
                if (groupLayer != null)
                {
                    // Removing the group also removes the service layer loaded into it. Map
                    // changes must run on the QueuedTask thread.
                    await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(groupLayer));
                }
            }
        }

        public static GroupLayer GetPCMGroupLayer(string groupLayerName)
        {
            GroupLayer groupLayer = null;

            // Searches nested groups too, and matches names exactly. With duplicate names the last
            // match in the flattened list wins; null means none was found.
            foreach (GroupLayer groupLayer1 in MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList())
            {
                if (groupLayer1.Name == groupLayerName)
                {
                    groupLayer = groupLayer1;
                }
            }
            return groupLayer;
        }

        public void Refresh()
        {
            // Writes the backing fields directly so the switches show as off without running the
            // setters; no group layer is created or removed here.
            _isSelectedFirstLook = false;
            NotifyPropertyChanged(nameof(IsSelectedFirstLook));

            _isSelectedFirstLookAOI = false;
            NotifyPropertyChanged(nameof(IsSelectedFirstLookAOI));
        }


        public async Task addFirstLookFeatureService(string groupLayerName, string serviceURL)
        {
            await QueuedTask.Run(() =>
            {
                string firstLookServiceURL = serviceURL;

                // Get the active map
                Map map = MapView.Active.Map;

                // Use the first top-level group layer in the map
                GroupLayer firstLookGroupLayer = map.Layers.OfType<GroupLayer>().FirstOrDefault();
                if (firstLookGroupLayer == null)
                {
                    // Create a new group layer named "FirstLook" if the map has none
                    firstLookGroupLayer = LayerFactory.Instance.CreateGroupLayer(map, 0, "FirstLook");
                }

                // Inserts at index 0, the top of the group.
                LayerFactory.Instance.CreateLayer(new Uri(firstLookServiceURL), firstLookGroupLayer, 0);
            });
        }
    }
}
