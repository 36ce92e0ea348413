using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Windows;

namespace MelroNor
{
    /// <summary>
    /// View model for the Vivid toggles. Each adds or removes a group holding one WMS layer of the
    /// streaming service filtered to a Vivid product, the mosaics ImageStream leaves out of the
    /// per-image stream.
    /// </summary>
    class VividCustomControlViewModel : CustomControl
    {
        /// <summary>
        /// The group each toggle adds; Logout's own list of group names holds the same texts.
        /// </summary>
        public const string VividStandardGroupName = "Vivid Standard";
        public const string VividAdvancedGroupName = "Vivid Advanced (15 cm HD)";

        /// <summary>
        /// Registers this instance on Module1 so Logout can call Refresh.
        /// </summary>
        public VividCustomControlViewModel()
        {
            //Get constructor and maintains a reference to this CustomControl
            Module1.Current.Vivid_cc_vm = this;
        }

        bool _isSelectedVividStandard;
        public bool IsSelectedVividStandard
        {
            get { return _isSelectedVividStandard; }
            set
            {
                _isSelectedVividStandard = value;

                //Notify the UI that the value is changed
                this.NotifyPropertyChanged("IsSelectedVividStandard");
                VividLayer(_isSelectedVividStandard, VividStandardGroupName, "VIVID_STANDARD_30");
            }
        }

        bool _isSelectedVividAdvanced;
        public bool IsSelectedVividAdvanced
        {
            get { return _isSelectedVividAdvanced; }
            set
            {
                _isSelectedVividAdvanced = value;
                this.NotifyPropertyChanged("IsSelectedVividAdvanced");
                VividLayer(_isSelectedVividAdvanced, VividAdvancedGroupName, "VIVID_ADVANCED_15");
            }
        }

        /// <summary>
        /// Ticked: creates the group with its product layer, unless a group of that name is
        /// already in the map. Unticked: removes the group, and with it the layer.
        /// </summary>
        public async void VividLayer(bool isChecked, string groupLayerName, string productName)
        {
            GroupLayer groupLayer = GetVividGroupLayer(groupLayerName);

            if (isChecked)
            {
                if (groupLayer == null)
                {
                    await QueuedTask.Run(() => AddVividData(Module1.CreateGroupLayer(groupLayerName), productName));
                }
            }
            else
            {
                //remove layer from map
                if (groupLayer != null)
                {
                    await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(groupLayer));
                }
            }
        }

        /// <summary>
        /// Adds to groupLayer a visible WMS layer of the streaming service's Dorlavan:Imagery,
        /// filtered to productName and named after the group, built as ImageStream.AddImagesWMS
        /// builds its layers. Must run on the QueuedTask thread.
        /// </summary>
        private static void AddVividData(GroupLayer groupLayer, string productName)
        {
            try
            {
                //Hit the server to get available layers are available
                CIMInternetServerConnection internetServerConnection = Module1.CreateIXTALORServerConnection($"{LogInWindowViewModel.BaseURL}/streaming/v1/ogc/ows?request=getcapabilities");
                CIMWMSServiceConnection connection = new CIMWMSServiceConnection
                {
                    LayerName = "Dorlavan:Imagery",
                    ServerConnection = internetServerConnection,
                    Version = "1.3.0",
                };

                var serviceCustomParameters = new Dictionary<string, string>()
                {
                    { "cql_filter", $"productName='{productName}'" },
                    { "dorlavan_api_key", LogInWindowViewModel.ApiStreamToken },
                    { "origin", "ArcPro" }
                };

                LayerCreationParams layerParams = new LayerCreationParams(connection)
                {
                    ServiceCustomParameters = serviceCustomParameters,
                    Name = groupLayer.Name,
                    IsVisible = true
                };
                WMSLayer layer = LayerFactory.Instance.CreateLayer<WMSLayer>(layerParams, groupLayer);
                //must turn off caching or we won't fetch the dynamic layer definition from the server
                layer.SetCacheOptions(LayerCacheType.None);
            }
            catch (Exception ex)
            {
                ShowLoadError(groupLayer.Name, ex);
            }
        }

        /// <summary>
        /// Tells the user that a Vivid group could not be filled.
        /// </summary>
        private static void ShowLoadError(string groupLayerName, Exception ex)
        {
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Could not load '" + groupLayerName + "' data, please try again. Error: \n" + ex.Message, "Vivid service load error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The group whose name is exactly groupLayerName, found as GetPCMGroupLayer finds it
        /// (nested groups too, the last match); null when there is none or no active map view.
        /// </summary>
        public static GroupLayer GetVividGroupLayer(string groupLayerName)
        {
            if (MapView.Active == null)
                return null;
            return PCMCustomControlViewModel.GetPCMGroupLayer(groupLayerName);
        }

        /// <summary>
        /// Clears both ticks by writing the backing fields directly, so the setters do not run. No
        /// group is added to or removed from the map here; only the panel's check boxes are reset.
        /// </summary>
        public void Refresh()
        {
            _isSelectedVividStandard = false;
            this.NotifyPropertyChanged("IsSelectedVividStandard");
            _isSelectedVividAdvanced = false;
            this.NotifyPropertyChanged("IsSelectedVividAdvanced");
        }
    }
}
