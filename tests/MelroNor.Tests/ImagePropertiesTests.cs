/*
 * Checks ImagePropertiesDockpaneViewModel in two ways. First, it turns a record fetched from the
 * platform by catalog id into the sorted string dictionary the dock pane lists. Second, the test
 * checks what selecting a WMS layer that is not an image does to the pane and to the exploit
 * button state. That test seeds the pane's properties, turns exploit on, logs in, selects the
 * layer and expects both to be cleared; finally logs out and turns exploit off.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Image properties: the properties dictionary the dock pane lists, from a record the
    /// platform returned, and what selecting a layer that is no image does to the pane.
    /// </summary>
    [Collection("Platform")]
    public class ImagePropertiesTests
    {
        [Fact]
        public async Task DictionaryHoldsTheRecordsPropertiesAsText()
        {
            JObject feature = await new WFSGetFeature().GetFeatureByCatId("10400100C3D4E502", true);

            // Every property becomes text, so the numeric cloud cover reads "0.18".
            SortedDictionary<string, string> props = ImagePropertiesDockpaneViewModel.GetFeaturePropertiesDictionary(feature);

            // Equal counts show that no property is dropped or added.
            Assert.Equal(((JObject)feature["properties"]).Count, props.Count);
            Assert.Equal("8b1d7c3e5f9a4b2c8d0e6f1a3b5c7d92", props["featureId"]);
            Assert.Equal("WV03_VNIR", props["source"]);
            Assert.Equal("0.18", props["cloudCover"]);
        }

        [Fact]
        public void SelectingAWmsLayerOfNoImageTurnsExploitOffAndClearsThePane()
        {
            // The dock pane's view model is found by its id and cast, so its properties can be set
            // and read.
            var pane = (ImagePropertiesDockpaneViewModel)FrameworkApplication.DockPaneManager.Find("MelroNor_ImagePropertiesDockpane");
            TestMap.Open();
            var connection = new CIMWMSServiceConnection { LayerName = "Dorlavan:layer_pcm_eo_2023" };
            // Added straight to the map, outside any of the tool's groups.
            WMSLayer changeLayer = LayerFactory.Instance.CreateLayer<WMSLayer>(new LayerCreationParams(connection) { Name = "CM 2023" }, MapView.Active.Map);
            // Seeded with a value, so a cleared pane can be told apart from one that was never
            // filled.
            pane.CurrentFeatureProps = new SortedDictionary<string, string> { ["featureId"] = "8b1d7c3e5f9a4b2c8d0e6f1a3b5c7d92" };
            // Exploit is turned on first, so the test can see the selection turn it off.
            RasterAnalyticsViewModel.ToggleExploitBtnState(true);
            Module1.LoggedIn = true;
            try
            {
                MapView.Active.SelectLayers(new Layer[] { changeLayer });

                Assert.False(FrameworkApplication.State.Contains("exploit_btn_state"));
                Assert.Null(pane.CurrentFeatureProps);
            }
            finally
            {
                Module1.LoggedIn = false;
                RasterAnalyticsViewModel.ToggleExploitBtnState(false);
            }
        }
    }
}
