/*
 * Checks that the add-in's command filter refuses the platform's zoom-to-selected-layers command
 * in exactly one case: a single selected WMS layer inside the tool's "Online Imagery" group in the
 * active view. Each test opens a test map, builds layers, selects them, and asks the framework
 * whether the command can execute. Dispose puts back the view that was active when the instance
 * was built, because one test clears it.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Zoom-to-layer guard: the module's command filter refuses zoom to selected layers for one
    /// selected image layer of the tool.
    /// </summary>
    [Collection("Platform")]
    public class CommandFilterTests : IDisposable
    {
        /// <summary>
        /// Platform command id the filter is asked about; the zoom-to-layer command is also probed
        /// and must stay allowed.
        /// </summary>
        private const string ZoomToSelected = "esri_mapping_zoomToSelectedLayersButton";
        /// <summary>
        /// Captured at construction so Dispose can restore it after a test sets the active view to
        /// null.
        /// </summary>
        private readonly MapView _activeView = MapView.Active;

        /// <summary>
        /// xUnit builds a new instance for every test, so the module is loaded before each one.
        /// </summary>
        public CommandFilterTests()
        {
            // Loading the module registers its filter.
            _ = Module1.Current;
        }

        public void Dispose() => MapView.Active = _activeView;

        [Fact]
        public void ZoomToOneSelectedToolImageLayerIsRefused()
        {
            TestMap.Open();
            WMSLayer image = RibbonControls.AddWmsLayer(Module1.CreateGroupLayer("Online Imagery"), "img-1");

            // One layer, under the tool's group: the only selection the filter refuses.
            MapView.Active.SelectLayers(new Layer[] { image });

            Assert.False(FrameworkApplication.CanExecuteCommand(ZoomToSelected));
        }

        [Fact]
        public void OtherSelectionsCommandsOrNoViewAreAllowed()
        {
            TestMap.Open();
            GroupLayer online = Module1.CreateGroupLayer("Online Imagery");
            WMSLayer image = RibbonControls.AddWmsLayer(online, "img-1");
            WMSLayer other = RibbonControls.AddWmsLayer(online, "img-2");

            // Two layers from the same group are selected, so the count is not one and zoom to
            // selected stays allowed.
            MapView.Active.SelectLayers(new Layer[] { image, other });
            Assert.True(FrameworkApplication.CanExecuteCommand(ZoomToSelected));

            MapView.Active.SelectLayers(new Layer[] { image });
            // The same single tool layer does not block the zoom-to-layer command, so the filter
            // is specific to zoom to selected.
            Assert.True(FrameworkApplication.CanExecuteCommand("esri_mapping_zoomToLayerButton"));

            // A WMS layer added straight to the map, outside the tool's group, is allowed even
            // when it is the only selection.
            MapView.Active.SelectLayers(new Layer[] { RibbonControls.AddWmsLayer(MapView.Active.Map, "not-ours") });
            Assert.True(FrameworkApplication.CanExecuteCommand(ZoomToSelected));

            // With no active view there is no selection to inspect, and the command is allowed.
            MapView.Active = null;
            Assert.True(FrameworkApplication.CanExecuteCommand(ZoomToSelected));
        }
    }
}
