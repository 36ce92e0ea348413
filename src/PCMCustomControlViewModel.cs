/*
 * Backs a custom control whose checkboxes add or remove yearly change-detection imagery groups and
 * two FirstLook feature-service groups in the active map. Each IsSelected setter stores its flag,
 * notifies the UI, then calls PCMBaseLayer, which creates the named group layer when ticked or
 * removes it when unticked. A ticked year then calls AddPCMData to fill that group with an EO and
 * a SAR WMS layer, while the two FirstLook flags call addFirstLookFeatureService instead. Neither
 * call is awaited by the setter, and each queues its own map work with QueuedTask. Refresh clears
 * the flags for the UI only, and a separate command toggles an identify tool.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelroNor
{
    /// <summary>
    /// Each checkbox flag pairs a backing field with a setter that both notifies the UI and changes
    /// the map, so setting a property from code has the same map effect as a click.
    /// </summary>
    class PCMCustomControlViewModel : CustomControl
    {
        /// <summary>
        /// Assigning to the module's single slot means a later instance replaces the reference to
        /// an earlier one.
        /// </summary>
        public PCMCustomControlViewModel()
        {
            //Get constructor and maintains a reference to this CustomControl
            Module1.Current.PCM_cc_vm = this;
        }

        /// <summary>
        /// Backing flag for 2014; only Refresh writes it without running the setter's map work.
        /// </summary>
        bool _isSelectedPCM2014;
        public bool IsSelectedPCM2014
        {
            get { return _isSelectedPCM2014; }
            set
            {
                _isSelectedPCM2014 = value;

                //Notify the UI that the value is changed
                this.NotifyPropertyChanged("IsSelectedPCM2014");
                // Reads the property just assigned, so PCMBaseLayer gets the new value; the label
                // becomes group name "CM 2014" once " Imagery" is stripped.
                PCMBaseLayer(IsSelectedPCM2014, "CM 2014 Imagery");

                if (_isSelectedPCM2014)
                {
                    // Must equal the group name PCMBaseLayer derived, since AddPCMData finds the
                    // group by exact name and takes its last four characters, "2014", as the WMS
                    // year.
                    AddPCMData("CM 2014");
                }
            }
        }

        bool _isSelectedPCM2015;
        public bool IsSelectedPCM2015
        {
            get { return _isSelectedPCM2015; }
            set
            {
                _isSelectedPCM2015 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2015");
                // Same pattern as 2014: the "CM 2015" group is created on tick and removed on
                // untick.
                PCMBaseLayer(IsSelectedPCM2015, "CM 2015 Imagery");

                if (_isSelectedPCM2015)
                {
                    // Passing the name without " Imagery" keeps it equal to the group created just
                    // above.
                    AddPCMData("CM 2015");
                }
            }
        }

        bool _isSelectedPCM2016;
        public bool IsSelectedPCM2016
        {
            get { return _isSelectedPCM2016; }
            set
            {
                _isSelectedPCM2016 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2016");
                // Removing the group on untick also drops the EO and SAR layers AddPCMData put in
                // it.
                PCMBaseLayer(IsSelectedPCM2016, "CM 2016 Imagery");

                if (_isSelectedPCM2016)
                {
                    AddPCMData("CM 2016");
                }
            }
        }

        bool _isSelectedPCM2017;
        public bool IsSelectedPCM2017
        {
            get { return _isSelectedPCM2017; }
            set
            {
                _isSelectedPCM2017 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2017");
                // Unticking takes only the PCMBaseLayer branch; AddPCMData is skipped.
                PCMBaseLayer(IsSelectedPCM2017, "CM 2017 Imagery");

                if (_isSelectedPCM2017)
                {
                    AddPCMData("CM 2017");
                }
            }
        }

        bool _isSelectedFirstLook;
        public bool IsSelectedFirstLook
        {
            get { return _isSelectedFirstLook; }
            set
            {
                _isSelectedFirstLook = value;
                this.NotifyPropertyChanged("IsSelectedFirstLook");
                //Add to current map
                PCMBaseLayer(IsSelectedFirstLook, "FirstLook Events");
                // The label has no " Imagery" suffix, so PCMBaseLayer uses "FirstLook Events"
                // unchanged as the group name.
                if (_isSelectedFirstLook)
                {
                    // The same group name is passed, so addFirstLookFeatureService finds the group
                    // PCMBaseLayer made rather than making a second one.
                    addFirstLookFeatureService("FirstLook Events", "https://partner.egis.example/server/rest/services/FirstLook/FirstLook_Event_Types/FeatureServer/0");
                }
            }
        }

        bool _isSelectedFirstLookAOI;
        public bool IsSelectedFirstLookAOI
        {
            get { return _isSelectedFirstLookAOI; }
            set
            {
                _isSelectedFirstLookAOI = value;
                this.NotifyPropertyChanged("IsSelectedFirstLookAOI");
                PCMBaseLayer(IsSelectedFirstLookAOI, "FirstLook AOIs");
                if (_isSelectedFirstLookAOI)
                {
                    // Same pairing as FirstLook Events, using the AOI service and group name.
                    addFirstLookFeatureService("FirstLook AOIs", "https://partner.egis.example/server/rest/services/FirstLook/FirstLook_Event_AOIs/FeatureServer/0");
                }
            }
        }

        bool _isSelectedPCM2018;
        public bool IsSelectedPCM2018
        {
            get { return _isSelectedPCM2018; }
            set
            {
                _isSelectedPCM2018 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2018");
                // Years from 2018 on follow the same create-then-fill order as 2014.
                PCMBaseLayer(IsSelectedPCM2018, "CM 2018 Imagery");

                if (_isSelectedPCM2018)
                {
                    AddPCMData("CM 2018");
                }
            }
        }

        bool _isSelectedPCM2019;
        public bool IsSelectedPCM2019
        {
            get { return _isSelectedPCM2019; }
            set
            {
                _isSelectedPCM2019 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2019");
                PCMBaseLayer(IsSelectedPCM2019, "CM 2019 Imagery");
                if (_isSelectedPCM2019)
                {
                    // "CM 2019" has seven characters, so AddPCMData takes Substring(3), giving
                    // "2019".
                    AddPCMData("CM 2019");
                }
            }
        }

        bool _isSelectedPCM2020;
        public bool IsSelectedPCM2020
        {
            get { return _isSelectedPCM2020; }
            set
            {
                _isSelectedPCM2020 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2020");
                PCMBaseLayer(IsSelectedPCM2020, "CM 2020 Imagery");

                if (_isSelectedPCM2020)
                {
                    AddPCMData("CM 2020");
                }
            }
        }

        bool _isSelectedPCM2021;
        public bool IsSelectedPCM2021
        {
            get { return _isSelectedPCM2021; }
            set
            {
                _isSelectedPCM2021 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2021");
                PCMBaseLayer(IsSelectedPCM2021, "CM 2021 Imagery");

                if (_isSelectedPCM2021)
                {
                    AddPCMData("CM 2021");
                }
            }
        }

        bool _isSelectedPCM2022;
        public bool IsSelectedPCM2022
        {
            get { return _isSelectedPCM2022; }
            set
            {
                _isSelectedPCM2022 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2022");
                PCMBaseLayer(IsSelectedPCM2022, "CM 2022 Imagery");

                if (_isSelectedPCM2022)
                {
                    AddPCMData("CM 2022");
                }
            }
        }

        bool _isSelectedPCM2023;
        public bool IsSelectedPCM2023
        {
            get { return _isSelectedPCM2023; }
            set
            {
                _isSelectedPCM2023 = value;
                this.NotifyPropertyChanged("IsSelectedPCM2023");
                PCMBaseLayer(IsSelectedPCM2023, "CM 2023 Imagery");

                if (_isSelectedPCM2023)
                {
                    AddPCMData("CM 2023");
                }
            }
        }

        /// <summary>
        /// Read once when this instance is constructed; later changes to the login view model's
        /// values are not seen here.
        /// </summary>
        string ApiStreamToken = LogInWindowViewModel.ApiStreamToken;
        string BaseURL = LogInWindowViewModel.BaseURL;
        /// <summary>
        /// Each read builds a new RelayCommand whose can-execute always returns true.
        /// </summary>
        public ICommand GrabPCMMetaData
        {
            get
            {
                return new RelayCommand(() => ActivatePCMMetaDataTool(), () => true);
            }
        }

        /// <summary>
        /// Async void, so the setters continue as soon as it reaches its first await.
        /// </summary>
        public async void PCMBaseLayer(bool checkedYear, string layerName)
        {
            // "CM 2020 Imagery" becomes "CM 2020"; a name without the suffix, such as "FirstLook
            // AOIs", passes through unchanged.
            string groupLayerName = layerName.Replace(" Imagery", "").Trim();
            // The lookup runs on the calling thread, before any queued work, and searches groups
            // at every nesting depth.
            GroupLayer groupLayer = GetPCMGroupLayer(groupLayerName);

            if (checkedYear)
            {
                if (groupLayer == null)
                {
                    // Creating only when the lookup found nothing avoids a duplicate group when
                    // the flag is set true again.
                    await QueuedTask.Run(() => Module1.CreateGroupLayer(groupLayerName));
                }
            }
            else
            {
                //remove layer from map
                if (groupLayer != null)
                {
                    // Removes the group object found earlier, together with the layers inside it.
                    await QueuedTask.Run(() => MapView.Active.Map.RemoveLayer(groupLayer));
                }
            }

        }

        /// <summary>
        /// Adds two WMS layers, EO and SAR, to the named group on the QueuedTask thread; any
        /// exception shows a dialog and removes the group.
        /// </summary>
        public async void AddPCMData(string groupLayerName)
        {
            System.Diagnostics.Debug.WriteLine("AddPCMData: add EO and SAR layers to groupLayerName=" + groupLayerName);

            // Add "..._EO" and "..._SAR" WMS layers to given PCM imagery (eg. CM 1999, CM 2020, etc.) group layer
            await QueuedTask.Run(() =>
            {
                try
                {
                    GroupLayer groupLayer = null;

                    //  Find "CM ..." group layer in active map
                    foreach (GroupLayer layer in MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList())
                    {
                        // There is no break, so if several groups share the name the last one in
                        // the flattened list is used; with no match groupLayer stays null.
                        if (layer.Name == groupLayerName) groupLayer = layer;
                    }

                    // Create new map layer from a connection string
                    System.Diagnostics.Debug.WriteLine("AddPCMData: serverConnection to URL");
                    // One server connection, built from BaseURL and a GetCapabilities request, is
                    // shared by both WMS layers.
                    var serverConnection = Module1.CreateIXTALORServerConnection(BaseURL + "/analytics/v1/vector/change-detection/Dorlavan/ows?request=GetCapabilities\r\n");
                    var groupLayerYear = "";
                    // Guards Substring: a name shorter than four characters leaves the year empty,
                    // so the layer names end with "pcm_eo_" and "pcm_sar_".
                    if (groupLayerName.Length >= 4)
                    {
                        groupLayerYear = groupLayerName.Substring(groupLayerName.Length - 4);
                    }
                    // The API token travels as a custom service parameter on both layers.
                    var customParams = new Dictionary<string, string> { { "dorlavan_api_key", ApiStreamToken } };
                    System.Diagnostics.Debug.WriteLine("AddCMData: serviceConnection to CM EO lyr");
                    // For "CM 2020" the server layer is "pcm_eo_2020" and the map layer is named
                    // "CM 2020 EO", requested as WMS 1.3.0.
                    var serviceConnectionEO = new CIMWMSServiceConnection() { LayerName = "pcm_eo_" + groupLayerYear, ServerConnection = serverConnection, Version = "1.3.0" };
                    LayerCreationParams eoLyrCreationParams = new LayerCreationParams(serviceConnectionEO)
                    {
                        Name = groupLayerName + " EO",
                        ServiceCustomParameters = customParams,
                        IsVisible = true
                    };
                    System.Diagnostics.Debug.WriteLine("AddCMData: serviceConnection to CM SAR lyr");
                    // For "CM 2020" this gives server layer "pcm_sar_2020" and map layer "CM 2020
                    // SAR".
                    var serviceConnectionSAR = new CIMWMSServiceConnection() { LayerName = "pcm_sar_" + groupLayerYear, ServerConnection = serverConnection, Version = "1.3.0" };
                    LayerCreationParams sarLyrCreationParams = new LayerCreationParams(serviceConnectionSAR)
                    {
                        Name = groupLayerName + " SAR",
                        ServiceCustomParameters = customParams,
                        IsVisible = true
                    };
                    System.Diagnostics.Debug.WriteLine("AddCMData: add CM EO and SAR layers to active map '" + groupLayerName + "' group layer");
                    // The EO layer is created first; if this call throws, the SAR layer is never
                    // created and the catch below removes the group.
                    var wmsEOLyr = LayerFactory.Instance.CreateLayer<WMSLayer>(eoLyrCreationParams, groupLayer);
                    wmsEOLyr.SetVisibility(true);
                    //must turn off caching or we won't fetch the dynamic layer definition from the server
                    wmsEOLyr.SetCacheOptions(LayerCacheType.None);
                    // Created in the same group with the same connection and token as the EO
                    // layer.
                    var wmsSARLyr = LayerFactory.Instance.CreateLayer<WMSLayer>(sarLyrCreationParams, groupLayer);
                    wmsSARLyr.SetVisibility(true);
                    //must turn off caching or we won't fetch the dynamic layer definition from the server
                    wmsSARLyr.SetCacheOptions(LayerCacheType.None);
                }
                catch (System.Exception ex)
                {
                    // Reached for any failure inside the queued block, from the group lookup
                    // through cache settings.
                    string message = "Could not load '" + groupLayerName + "' data, please try again. Error: \n" + ex.Message;
                    System.Diagnostics.Debug.WriteLine("AddCMData: " + message);
                    //  Show error message dialogue
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(message, "CM service load error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                    //  Remove "CM..." group from map
                    Map map = MapView.Active.Map;
                    // Only top-level groups are searched here, unlike the flattened lookup above,
                    // so a nested group of that name stays in the map.
                    IReadOnlyList<GroupLayer> groupLayers = map.Layers.OfType<GroupLayer>().ToList();
                    foreach (var lyr in groupLayers)
                    {
                        if (groupLayerName == lyr.Name)
                        {
                            // Iterating a copied list lets removal happen inside the loop, and
                            // every top-level group with the name is removed, not just the first.
                            map.RemoveLayer(lyr);
                        }
                    }
                }
            });
        }


        /// <summary>
        /// Static lookup used by PCMBaseLayer; returns the last group at any depth whose name
        /// matches exactly, or null when none does.
        /// </summary>
        public static GroupLayer GetPCMGroupLayer(string groupLayerName)
        {
            GroupLayer getGroupLayer = null;
            //  Find "CM ..." group layer in active map
            foreach (GroupLayer layer in MapView.Active.Map.GetLayersAsFlattenedList().OfType<GroupLayer>().ToList())
            {
                if (layer.Name == groupLayerName) getGroupLayer = layer;
            }
            return getGroupLayer;
        }

        /// <summary>
        /// Writes the backing fields instead of the properties, so no PCMBaseLayer or AddPCMData
        /// call runs and the map's layers stay as they are; only the checkboxes are told to untick.
        /// </summary>
        public void Refresh()
        {
            _isSelectedPCM2014 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2014");
            _isSelectedPCM2015 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2015");
            _isSelectedPCM2016 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2016");
            _isSelectedPCM2017 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2017");
            _isSelectedPCM2018 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2018");
            _isSelectedPCM2019 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2019");
            _isSelectedPCM2020 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2020");
            _isSelectedPCM2021 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2021");
            _isSelectedPCM2022 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2022");
            _isSelectedPCM2023 = false;
            this.NotifyPropertyChanged("IsSelectedPCM2023");
            _isSelectedFirstLook = false;
            this.NotifyPropertyChanged("IsSelectedFirstLook");
            _isSelectedFirstLookAOI = false;
            this.NotifyPropertyChanged("IsSelectedFirstLookAOI");
        }

        /// <summary>
        /// Only ActivatePCMMetaDataTool changes this flag, so it tracks this control's last toggle,
        /// not which tool is active now.
        /// </summary>
        bool toolactivated = false;
        /// <summary>
        /// Alternates on each call: the first runs the plug-in with the given DAML id, the next
        /// runs the standard explore tool, and so on.
        /// </summary>
        private async void ActivatePCMMetaDataTool()
        {
            IPlugInWrapper wrapper = FrameworkApplication.GetPlugInWrapper("MelroNor_PCMIdentify", true); //This is your DAML id
            if (!toolactivated)
            {
                // The flag flips only when the wrapper is a command, so a missing or non-command
                // plug-in leaves the toggle where it was.
                if (wrapper is ICommand tool)
                {
                    toolactivated = true;
                    tool.Execute(null);
                }
            }
            else
            {
                IPlugInWrapper exploreToolWrapper = FrameworkApplication.GetPlugInWrapper("esri_mapping_exploreTool", true);
                if (exploreToolWrapper is ICommand tool)
                {
                    // Clearing the flag here makes the next call activate the identify tool again.
                    toolactivated = false;
                    tool.Execute(null);
                }
            }
        }


        /// <summary>
        /// Cached icon, built on first read and reused afterwards.
        /// </summary>
        private ImageSource _imgSource = null;

        public ImageSource IconImageSource
        {
            get
            {
                if (_imgSource == null)
                {
                    string url = "";
                    // The theme is checked only when the cache is empty, so after a theme change
                    // the earlier icon is still returned.
                    if (FrameworkApplication.ApplicationTheme == ArcGIS.Desktop.Framework.ApplicationTheme.Light)
                    {
                        url = "pack://application:,,,/MelroNor;component/Images/infoicon32.png";
                    }
                    else
                    {
                        url = "pack://application:,,,/MelroNor;component/DarkImages/infoicon32.png";
                    }
                    var image = new BitmapImage();
                    image.BeginInit();
                    // A pack URI pointing at a resource in the add-in's own assembly, chosen per
                    // theme above.
                    image.UriSource = new Uri(url, UriKind.RelativeOrAbsolute);
                    image.EndInit();
                    _imgSource = image;

                }
                return _imgSource;
            }
        }

        /// <summary>
        /// Adds the feature service at serviceURL as a new layer at the top (index 0) of the
        /// top-level group layer named groupLayerName, which unticking removes.
        /// </summary>
        public async Task addFirstLookFeatureService(string groupLayerName, string serviceURL)
        {
            // The setters call this without awaiting, so they return before the queued work runs.
            await QueuedTask.Run(() =>
            {
                //Check if group exists:
                var groupLayer = MapView.Active.Map.Layers.OfType<GroupLayer>().FirstOrDefault(g => g.Name == groupLayerName);
                // PCMBaseLayer has created the group already; only when it is missing is it
                // created here, at the top of the map.
                if (groupLayer is null)
                {

                    //CreateGroupLayer
                    groupLayer = LayerFactory.Instance.CreateGroupLayer(MapView.Active.Map, 0, groupLayerName);

                }
                // Adds a new layer on every call, at index 0 of the group, without checking
                // whether the group already holds this service.
                Layer newLayer = LayerFactory.Instance.CreateLayer(new Uri(serviceURL), groupLayer, 0, "");

            });

        }


    }
}
