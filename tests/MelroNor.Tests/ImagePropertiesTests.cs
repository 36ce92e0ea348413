using MelroNor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Image properties: the properties dictionary the dock pane lists, from a record the
    /// platform returned.
    /// </summary>
    [Collection("Platform")]
    public class ImagePropertiesTests
    {
        [Fact]
        public async Task DictionaryHoldsTheRecordsPropertiesAsText()
        {
            JObject feature = await new WFSGetFeature().GetFeatureByCatId("10400100C3D4E502", true);

            SortedDictionary<string, string> props = ImagePropertiesDockpaneViewModel.GetFeaturePropertiesDictionary(feature);

            Assert.Equal(((JObject)feature["properties"]).Count, props.Count);
            Assert.Equal("8b1d7c3e5f9a4b2c8d0e6f1a3b5c7d92", props["featureId"]);
            Assert.Equal("WV03_VNIR", props["source"]);
            Assert.Equal("0.18", props["cloudCover"]);
        }
    }
}
