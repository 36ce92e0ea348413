/*
 * Add-in module that holds state shared across the tool: references to ribbon controls and view
 * models, a login flag, and event subscription tokens. It also provides helpers that build server
 * connections and group layers. The check boxes store themselves in their properties from their
 * constructors, so each reference stays null until its control exists. Initialization registers a
 * customization filter and shutdown unregisters it. The filter disables the built-in
 * zoom-to-selected-layers command when the single selected layer is one of the tool's WMS layers,
 * and leaves every other command enabled.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;
using ArcGIS.Core.Events;
using System.Net.Http;
using System.Text.Json;
using ArcGIS.Desktop.Core.Geoprocessing;

namespace MelroNor
{
    internal partial class Module1 : Module
    {
        /// <summary>
        /// Kept so that Uninitialize unregisters the same filter instance that Initialize
        /// registered.
        /// </summary>
        private QuanetiaCommandFilter _commandFilter;

        private static Module1 _this;
        public ImageryCountComboBox Image_ComboBox { get; set; }
        public ImageryTypeComboBox Image_Type_ComboBox { get; set; }
        public VividCustomControlViewModel Vivid_cc_vm { get; set; }
        public CheckBoxAcomp Check_Box_Acomp { get; set; }
        public CheckBoxHd Check_Box_Hd { get; set; }
        public PCMCustomControlViewModel PCM_cc_vm { get; set; }
        public BRCCustomControlViewModel BRC_cc_vm { get; set; }
        public FootprintsCustomControlViewModel Footprints_cc_vm { get; set; }

        /// <summary>
        /// Retrieve the singleton instance to this module here
        /// </summary>
        public static Module1 Current
        {
            get
            {
                // The lookup by module id repeats only until it succeeds, and after that the
                // cached instance is returned. If the module is not found, null is returned and
                // the lookup runs again on the next call.
                return _this ?? (_this = (Module1)FrameworkApplication.FindModule("MelroNor_Module"));
            }
        }

        #region Overrides
        /// <summary>
        /// Called by Framework when the module is initialized; registers the command filter
        /// </summary>
        /// <returns>The result of the base initialization</returns>
        protected override bool Initialize()
        {
            _commandFilter = new QuanetiaCommandFilter();
            _commandFilter.Register();

            return base.Initialize();
        }

        /// <summary>
        /// Called by Framework when ArcGIS Pro has closed
        /// </summary>
        protected override void Uninitialize()
        {
            if (_commandFilter != null)
            {
                _commandFilter.UnRegister();
                // Clearing the field makes a second Uninitialize call skip the unregister step.
                _commandFilter = null;
            }
            base.Uninitialize();
        }
        #endregion 
        public static bool LoggedIn
        {
            get
            {
                return _loggedIn;
            }
            set
            {
                _loggedIn = value;
            }
        }
        public static CIMInternetServerConnection CreateIXTALORServerConnection(string url)
        {
            var connection = new CIMInternetServerConnection();
            connection.URL = url;
            connection.HideUserProperty = false; // hide or show user property
            return connection;
        }
        public static GroupLayer CreateGroupLayer(string grpLayerName)
        {
            // A null name returns null without touching the map, so callers must check the result.
            if (grpLayerName == null)
                return null;
            MapView mapView = MapView.Active;
            // Index 0 places the new group at the top of the active map's layer list. Like other
            // LayerFactory calls, this must run on the QueuedTask thread.
            GroupLayer grpLayer = LayerFactory.Instance.CreateGroupLayer(mapView.Map, 0, grpLayerName);
            grpLayer.SetVisibility(true);
            grpLayer.SetExpanded(true);
            return grpLayer;
        }
        public static GroupLayer CreateInnerGroupLayer(GroupLayer layer,string name)
        {
            MapView mapView = MapView.Active;
            // Nests the new group at the top of the given parent group instead of at the top of
            // the map.
            GroupLayer innerLayer = LayerFactory.Instance.CreateGroupLayer(layer, 0, name);
            innerLayer.SetVisibility(true);
            innerLayer.SetExpanded(true);
            return innerLayer;
        }
        /// <summary>
        /// Static slots for subscription tokens, shared across the add-in through these public
        /// fields.
        /// </summary>
        public static SubscriptionToken mapViewCameraChangedToken;
        public static SubscriptionToken mapDrawCompleteToken;
        public static SubscriptionToken TOCSelectionChangedToken;
        private static bool _loggedIn = false;
    }

    internal class QuanetiaCommandFilter : CustomizationFilter
    {
        public void Register() => FrameworkApplication.RegisterCustomizationFilter(this);

        public void UnRegister() => FrameworkApplication.UnregisterCustomizationFilter(this);
#pragma warning disable CA1822 // Mark members as static
        /// <summary>
        /// Returning false disables the command in the user interface. Returning true leaves the
        /// command enabled.
        /// </summary>
        protected override bool OnCanExecuteCommand(string cmdID, string moduleID)
#pragma warning restore CA1822 // Mark members as static
        {
            if (cmdID == "esri_mapping_zoomToSelectedLayersButton")
            {
                var selectedLayers = MapView.Active?.GetSelectedLayers();
                // Only a selection of exactly one tool WMS layer is blocked. With no active view,
                // an empty selection or several selected layers, the zoom stays enabled.
                if (selectedLayers != null && selectedLayers.Count == 1 && ImageStream.IsToolWmsLayer(selectedLayers[0]))
                    return false;
            }
            return true;
        }
        protected override bool OnExecuteCommand(string ID)
        {
            // Once a command is enabled, this filter lets it run.
            return true;
        }
    }

}
