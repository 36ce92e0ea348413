/*
 * Checks the Vivid control: ticking IsSelectedVividStandard adds a group named after the product
 * at the top of the map. The group holds one WMS layer on the streaming capabilities URL, with a
 * cql_filter on the product name, the API key and caching off. Unticking removes the group and
 * leaves the map empty.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// The Vivid control: a toggle adds its group holding the streaming service's WMS layer filtered
    /// to the product and unticking removes it.
    /// </summary>
    [Collection("Platform")]
    public class VividTests
    {
        private static VividCustomControlViewModel ViewModel()
        {
            // The wrapper is fetched before Vivid_cc_vm is read; its return value is unused.
            FrameworkApplication.GetPlugInWrapper("MelroNor_VividCustomControl");
            return Module1.Current.Vivid_cc_vm;
        }

        [Fact]
        public void ToggleAddsGroupWithProductFilteredWmsLayerAndUntickRemovesIt()
        {
            Map map = TestMap.Open();
            VividCustomControlViewModel viewModel = ViewModel();

            viewModel.IsSelectedVividStandard = true;

            // The new group sits at index 0, the top of the map.
            GroupLayer group = Assert.IsType<GroupLayer>(map.Layers[0]);
            Assert.Equal("Vivid Standard", group.Name);
            WMSLayer layer = Assert.IsType<WMSLayer>(Assert.Single(group.Layers));
            Assert.Equal("Vivid Standard", layer.Name);
            Assert.Equal(LogInWindowViewModel.BaseURL + "/streaming/v1/ogc/ows?request=getcapabilities", layer.URL);
            Assert.Equal("Dorlavan:Imagery", layer.Layers[0].Name);
            // Filter and key travel as capabilities parameters on the service connection, not in
            // the URL.
            IDictionary<string, object> parameters = ((CIMWMSServiceConnection)layer.GetDataConnection()).CapabilitiesParameters;
            Assert.Equal("productName='VIVID_STANDARD_30'", parameters["cql_filter"]);
            Assert.Equal(PlatformFixture.ApiKey, parameters["dorlavan_api_key"]);
            Assert.Equal(LayerCacheType.None, layer.CacheOptions);

            // Unticking removes the whole group, not just its layer.
            viewModel.IsSelectedVividStandard = false;

            Assert.Empty(map.Layers);
        }
    }
}
