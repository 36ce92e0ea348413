using System.ComponentModel;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// The Vivid control: a toggle adds its group holding the streaming service's WMS layer filtered
    /// to the product and unticking removes it; the group lookup; Refresh.
    /// </summary>
    [Collection("Platform")]
    public class VividTests
    {
        private static VividCustomControlViewModel ViewModel()
        {
            FrameworkApplication.GetPlugInWrapper("MelroNor_VividCustomControl");
            return Module1.Current.Vivid_cc_vm;
        }

        [Fact]
        public void ToggleAddsGroupWithProductFilteredWmsLayerAndUntickRemovesIt()
        {
            Map map = TestMap.Open();
            VividCustomControlViewModel viewModel = ViewModel();

            viewModel.IsSelectedVividStandard = true;

            GroupLayer group = Assert.IsType<GroupLayer>(map.Layers[0]);
            Assert.Equal("Vivid Standard", group.Name);
            WMSLayer layer = Assert.IsType<WMSLayer>(Assert.Single(group.Layers));
            Assert.Equal("Vivid Standard", layer.Name);
            Assert.Equal(LogInWindowViewModel.BaseURL + "/streaming/v1/ogc/ows?request=getcapabilities", layer.URL);
            Assert.Equal("Dorlavan:Imagery", layer.Layers[0].Name);
            IDictionary<string, object> parameters = ((CIMWMSServiceConnection)layer.GetDataConnection()).CapabilitiesParameters;
            Assert.Equal("productName='VIVID_STANDARD_30'", parameters["cql_filter"]);
            Assert.Equal(PlatformFixture.ApiKey, parameters["dorlavan_api_key"]);
            Assert.Equal(LayerCacheType.None, layer.CacheOptions);

            viewModel.IsSelectedVividStandard = false;

            Assert.Empty(map.Layers);
        }

        [Fact]
        public void ToggleLeavesTheMapAsItIsWhenItAlreadyMatches()
        {
            Map map = TestMap.Open();
            VividCustomControlViewModel viewModel = ViewModel();

            viewModel.IsSelectedVividStandard = false;
            Assert.Empty(map.Layers);

            viewModel.IsSelectedVividStandard = true;
            viewModel.IsSelectedVividStandard = true;
            Assert.Single(Assert.IsType<GroupLayer>(Assert.Single(map.Layers)).Layers);

            viewModel.IsSelectedVividStandard = false;
        }

        [Fact]
        public void GetVividGroupLayerFindsTheExactNameAtAnyDepthAndNullWithoutView()
        {
            MapView previous = MapView.Active;
            TestMap.Open();
            GroupLayer outer = Module1.CreateGroupLayer("Basemaps");
            GroupLayer nested = Module1.CreateInnerGroupLayer(outer, "Vivid Standard");
            Module1.CreateGroupLayer("Vivid Standard 2");

            Assert.Same(nested, VividCustomControlViewModel.GetVividGroupLayer("Vivid Standard"));
            Assert.Null(VividCustomControlViewModel.GetVividGroupLayer("Vivid"));
            Assert.Null(VividCustomControlViewModel.GetVividGroupLayer("vivid standard"));

            MapView.Active = null;
            try
            {
                Assert.Null(VividCustomControlViewModel.GetVividGroupLayer("Vivid Standard"));
            }
            finally
            {
                MapView.Active = previous;
            }
        }

        [Fact]
        public void RefreshUnticksBothWithoutTouchingTheMap()
        {
            Map map = TestMap.Open();
            VividCustomControlViewModel viewModel = ViewModel();
            viewModel.IsSelectedVividStandard = true;
            viewModel.IsSelectedVividAdvanced = true;
            var changed = new List<string>();
            PropertyChangedEventHandler record = (s, e) => changed.Add(e.PropertyName);
            viewModel.PropertyChanged += record;

            try
            {
                viewModel.Refresh();
            }
            finally
            {
                viewModel.PropertyChanged -= record;
            }

            Assert.False(viewModel.IsSelectedVividStandard);
            Assert.False(viewModel.IsSelectedVividAdvanced);
            Assert.Equal(new[] { "IsSelectedVividStandard", "IsSelectedVividAdvanced" }, changed);
            Assert.Equal(new[] { "Vivid Advanced (15 cm HD)", "Vivid Standard" }, map.Layers.Select(l => l.Name));
        }
    }
}
